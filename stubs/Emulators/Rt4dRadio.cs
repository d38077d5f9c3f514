// Stand-in: a Radtel RT-4D on its programming cable, speaking the protocol of
// RadioCore/src/Rt4d.cs. Memory (rt4d.bin in the state dir): 64 bytes of firmware info
// (MCU version, codeplug layout, DMR version, font loaded) and the 4352-byte codeplug, read at
// each greeting, so a radio swapped while unplugged is another radio. No memory file: a factory
// radio with old firmware 2.05 (layout 1) and no codeplug. rt4d.boot in the state dir: the
// radio is in firmware-update mode; after a firmware write it reboots and deletes that file.
using System.Text;

namespace RadioStubs;

public sealed class Rt4dRadio(string stateDir) : PtyRadio(stateDir)
{
    const int Block = 256, Blocks = 17, Info = 64;
    public override string Kind => "rt4d";
    bool Boot => File.Exists(Path.Combine(StateDir, "rt4d.boot"));

    byte[] mem = Factory();
    bool session;
    // принимаемая часть прошивки
    char part;
    byte[]? fw;

    static byte[] Factory()
    {
        var m = Enumerable.Repeat((byte)0xFF, Info + Block * Blocks).ToArray();
        Array.Clear(m, 0, Info);
        Encoding.ASCII.GetBytes("2.05").CopyTo(m, 0);
        m[10] = 1;
        return m;
    }

    void Save() => File.WriteAllBytes(MemoryFile, mem);

    static byte Sum(byte[] d, int o, int n)
    {
        int s = 0;
        for (int i = 0; i < n; i++) s += d[o + i];
        return (byte)s;
    }

    protected override void Serve()
    {
        int b = ReadByte(2000);
        if (b < 0) { session = false; return; }
        if (b == 0x55)
        {
            var r = Read(4, 200);
            if (r == null || Encoding.ASCII.GetString(r) != "RT4D") return;
            mem = File.Exists(MemoryFile) ? File.ReadAllBytes(MemoryFile) : Factory();
            session = true;
            Send([0x06, (byte)(Boot ? 'B' : 'N'), mem[10], .. mem.AsSpan(0, 8)]);
            return;
        }
        if (!session) return;   // чужие байты – не нам
        if (Boot) Update(b); else Normal(b);
    }

    void Normal(int cmd)
    {
        switch (cmd)
        {
            case 'R':
                int n = ReadByte(500);
                if (n is < 0 or >= Blocks) return;
                var data = mem.AsSpan(Info + n * Block, Block).ToArray();
                Send([(byte)'W', (byte)n, .. data, Sum(data, 0, Block)]);
                break;
            case 'W':
                var p = Read(Block + 2, 500);
                if (p == null) return;
                // блок 0 с чужой раскладкой прошивка не принимает
                bool ok = p[0] < Blocks && Sum(p, 1, Block) == p[^1] &&
                          (p[0] != 0 || p[7] == mem[10]);
                if (ok)
                {
                    Array.Copy(p, 1, mem, Info + p[0] * Block, Block);
                    Save();
                }
                Send(ok ? (byte)0x06 : (byte)0x15);
                break;
            case 'E':
                session = false;
                Send(0x06);
                break;
        }
    }

    void Update(int cmd)
    {
        switch (cmd)
        {
            case 'F':
                var h = Read(5, 500);
                if (h == null) return;
                part = (char)h[0];
                int len = h[1] << 24 | h[2] << 16 | h[3] << 8 | h[4];
                bool ok = "MDU".Contains(part) && len is > 16 and < 1 << 24;
                fw = ok ? new byte[len] : null;
                Send(ok ? (byte)0x06 : (byte)0x15);
                break;
            case 'D':
                var d = Read(Block + 3, 500);
                if (d == null) return;
                int i = d[0] << 8 | d[1], at = i * Block;
                ok = fw != null && at < fw.Length && Sum(d, 2, Block) == d[^1];
                if (ok) Array.Copy(d, 2, fw!, at, Math.Min(Block, fw!.Length - at));
                Send(ok ? (byte)0x06 : (byte)0x15);
                break;
            case 'E':
                var s = Read(4, 500);
                if (s == null) return;
                uint want = (uint)(s[0] << 24 | s[1] << 16 | s[2] << 8 | s[3]), got = 0;
                foreach (byte x in fw ?? []) got += x;
                ok = fw != null && got == want && Encoding.ASCII.GetString(fw, 0, 4) == "R4FW" && fw[4] == part;
                if (ok)
                {
                    // версия из заголовка прошивки: MCU – версия и раскладка, DMR – версия, шрифт – отметка
                    if (part == 'M') { Array.Copy(fw!, 6, mem, 0, 10); mem[10] = fw![5]; }
                    if (part == 'D') Array.Copy(fw!, 6, mem, 16, 10);
                    if (part == 'U') mem[32] = 1;
                    Save();
                }
                fw = null;
                Send(ok ? (byte)0x06 : (byte)0x15);
                break;
            case 'X':
                session = false;
                Send(0x06);
                File.Delete(Path.Combine(StateDir, "rt4d.boot"));
                break;
        }
    }
}
