// Stand-in: a Baofeng UV-82 on its programming cable, speaking what RadioCore/Uv82.cs speaks:
// "PROGUV82" → 0x06 opens the session; "I" → "UV-82 01"; "R a a 16" → "D a a 16" + 16 bytes +
// their sum; "W a a 16" + 16 bytes + sum → 0x06 (0x15 for a bad sum or the factory area 0xC40–0xC7F).
// A second of silence or an unknown byte ends the session. Memory (0xC80 bytes) in uv82.bin,
// read at each greeting (no file – a factory radio).
using System.Text;

namespace RadioStubs;

public sealed class Uv82Radio : PtyRadio
{
    const int Size = 0xC80, FactoryArea = 0xC40;
    static readonly byte[] Greeting = Encoding.ASCII.GetBytes("PROGUV82");
    byte[] mem = [];
    bool session;

    public override string Kind => "uv82";

    public Uv82Radio(string dir) : base(dir) { }

    static byte[] Factory()
    {
        var m = Enumerable.Repeat((byte)0xFF, Size).ToArray();
        // канал 1: 145.500, «CALL»; заводские настройки и калибровка
        byte[] ch = [0x00, 0x00, 0x55, 0x14, 0x00, 0x00, 0x55, 0x14];
        ch.CopyTo(m, 0);
        m[12] = 0;
        Encoding.ASCII.GetBytes("CALL").CopyTo(m, 0x800);
        for (int i = 0; i < 64; i++) m[0xC00 + i] = 0;
        m[0xC00] = 5; m[0xC03] = 1; m[0xC04] = 1;
        for (int i = 0; i < 64; i++) m[FactoryArea + i] = (byte)(0x40 + i);
        return m;
    }

    static byte Sum(byte[] d) => (byte)d.Sum(x => x);

    protected override void Serve()
    {
        int b = ReadByte(1000);
        if (b < 0) { session = false; return; }
        if (session)
        {
            if (b == 'I') { Send(Encoding.ASCII.GetBytes("UV-82 01")); return; }
            if (b is 'R' or 'W')
            {
                var h = Read(3, 200);
                int a = h == null ? Size : h[0] << 8 | h[1];
                if (h == null || h[2] != 16 || a + 16 > Size) { session = false; return; }
                if (b == 'R')
                {
                    var d = mem[a..(a + 16)];
                    Send([(byte)'D', h[0], h[1], 16, .. d, Sum(d)]);
                    return;
                }
                var w = Read(17, 200);
                if (w == null) { session = false; return; }
                if (a + 16 > FactoryArea || Sum(w[..16]) != w[16]) { Send(0x15); return; }
                w[..16].CopyTo(mem, a);
                File.WriteAllBytes(MemoryFile, mem);
                Send(0x06);
                return;
            }
            session = false;
        }
        if (Greeted(b, Greeting))
        {
            mem = File.Exists(MemoryFile) ? File.ReadAllBytes(MemoryFile) : Factory();
            Send(0x06);
            session = true;
        }
    }
}
