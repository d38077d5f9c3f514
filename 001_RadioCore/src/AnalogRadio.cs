namespace RadioCore;

// SKELETON – to be written (issue 5)
public sealed class AChannel
{
    public string Name = "";
    public string Shown = "";
    public double Rx, Tx;
    public bool Narrow;
}

public sealed class Link : IDisposable
{
    public Link(string port) => throw new NotImplementedException();
    public void Write(byte[] data) => throw new NotImplementedException();
    public void Drain() => throw new NotImplementedException();
    public byte[]? ReadExact(int n, int ms) => throw new NotImplementedException();
    public int ReadByte(int ms) => throw new NotImplementedException();
    public void Dispose() { }
}

public abstract class AnalogRadio
{
    public static readonly (string Kind, string Title)[] Models =
    [
        ("rt4d", "Radtel RT-4D"), ("uv82", "Baofeng UV-82"), ("t6", "Turbosky T6"),
        ("dm32", "Baofeng DM-32UV"), ("tyt", "TYT MD-UV390"), ("tyt9600", "TYT MD-9600"),
    ];
    public static AnalogRadio? ByKind(string kind) => kind == "t6" ? new T6() : null;
    public static string TitleOf(string kind) => Models.FirstOrDefault(m => m.Kind == kind).Title ?? kind;
    public static (AnalogRadio?, byte[]?) Detect(string port, IProgress ui, Func<bool> cancel, string kind) => throw new NotImplementedException();

    public abstract string Model { get; }
    public abstract string Kind { get; }
    public abstract int Capacity { get; }
    protected virtual bool Stored(int addr) => true;
    protected abstract (bool second, bool cmd)[] Lines { get; }
    public abstract (int, int)[] Written { get; }
    public abstract (int, int)[] Verified { get; }
    protected abstract bool Enter(Link l, bool quick);
    protected abstract byte[] ReadAll(Link l, IProgress ui, Func<bool> cancel);
    protected abstract void WriteChannels(Link l, byte[] img, IProgress ui, Func<bool> cancel);
    public abstract List<AChannel> Plan(List<AChannel> all, List<string> notes);
    public abstract byte[] Apply(byte[] img, List<AChannel> plan);
    public abstract List<AChannel> Channels(byte[] img);

    public byte[] Read(string port, IProgress ui, Func<bool> cancel, bool after) => throw new NotImplementedException();
    public bool Ping(string port) => throw new NotImplementedException();
    public void WriteAndVerify(string port, byte[] want, IProgress ui, Func<bool> cancel) => throw new NotImplementedException();

    protected bool Stop() => false;
    protected static void SendSlow(Link l, byte[] data) => throw new NotImplementedException();
    protected static bool WaitAck(Link l, byte[] sent, int ms) => throw new NotImplementedException();
    protected static void Check(Func<bool> cancel) { if (cancel()) throw new FlashException("отменено"); }
    protected static byte[]? Resource(string name) => null;
    protected static byte[] Lbcd(double mhz) => throw new NotImplementedException();
    protected static double UnLbcd(byte[] img, int o) => throw new NotImplementedException();
}
