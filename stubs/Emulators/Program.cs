// Stand-in radios for stubs/run: starts the emulated radios named on the command line, each on
// its own pseudo-terminal, prints "kind port" per radio and keeps them answering until killed.
// Their memory stays in RADIO_STUB_DIR (default ./state).
using RadioStubs;

string dir = Environment.GetEnvironmentVariable("RADIO_STUB_DIR") ?? "state";
foreach (string kind in args)
{
    PtyRadio r = kind switch
    {
        "rt4d" => new Rt4dRadio(dir),
        "t6" => new T6Radio(dir),
        "uv82" => new Uv82Radio(dir),
        "dm32" => new Dm32Radio(dir),
        _ => throw new ArgumentException("unknown radio kind: " + kind),
    };
    Console.WriteLine($"{r.Kind} {r.Start()}");
}
Console.Out.Flush();
Thread.Sleep(Timeout.Infinite);
