// Stand-in: a Baofeng DM-32UV on its programming cable, speaking the protocol of
// RadioCore/src/Dm32.cs. Memory: 1024-byte blocks kept in <state>/dm32.bin in the codeplug
// file format ("DM32CPS1", then id + 1024 bytes per block). Blocks 0xC0–0xFF are calibration:
// a write to them is refused and recorded in <state>/dm32.calibration-writes.
using System.Text;

namespace RadioStubs;

public sealed class Dm32Radio(string stateDir) : PtyRadio(stateDir)
{
    const int BlockSize = 1024;
    static readonly byte[] Greeting = Encoding.ASCII.GetBytes("\x02DM32UV");
    static readonly byte[] Ident = Encoding.ASCII.GetBytes("DM-32UV|V1.08|2024-03-18");
    // настройки, каналы, контакты, зоны, ключи, калибровка
    static readonly byte[] Ids = [0x00, 0x10, 0x11, 0x12, 0x13, 0x20, 0x21, 0x30, 0x40, 0xC0, 0xC1];

    public override string Kind => "dm32";
    public string CalibrationLog => Path.Combine(StateDir, "dm32.calibration-writes");

    SortedDictionary<byte, byte[]>? mem;
    bool wrote;

    protected override void Serve()
    {
        int b = ReadByte(mem != null ? 3000 : 1000);
        if (b < 0) { mem = null; return; }
        if (mem != null && Command(b)) return;
        // вне сеанса (или чужой байт) – ждём приветствия, чужие байты пропускаем
        mem = null;
        if (Greeted(b, Greeting))
        {
            mem = Load();
            wrote = false;
            Send(0x06);
        }
    }

    bool Command(int c)
    {
        switch (c)
        {
            case 'I':
                Send([(byte)Ident.Length, .. Ident]);
                return true;
            case 'L':
                Send([(byte)mem!.Count, .. mem.Keys]);
                return true;
            case 'R':
            {
                int id = ReadByte(500);
                if (id >= 0 && mem!.TryGetValue((byte)id, out var d)) Send([(byte)'D', (byte)id, .. d, Sum(d)]);
                return id >= 0;
            }
            case 'W':
            {
                var p = Read(BlockSize + 2, 500);
                if (p == null) return true;
                byte id = p[0];
                var d = p[1..^1];
                if (id >= 0xC0)
                    File.AppendAllText(CalibrationLog, $"{DateTime.Now:s} запись в блок калибровки 0x{id:X2} отклонена\n");
                if (id >= 0xC0 || !mem!.ContainsKey(id) || Sum(d) != p[^1]) { Send(0x15); return true; }
                mem[id] = d;
                Save();
                wrote = true;
                Send(0x06);
                return true;
            }
            case 'E':
                Send(0x06);
                mem = null;
                // после записи рация перезапускается и секунду ничего не слышит
                if (wrote) { Thread.Sleep(1000); while (ReadByte(50) >= 0) { } }
                return true;
        }
        return false;
    }

    static byte Sum(byte[] d) => (byte)d.Sum(x => x);

    SortedDictionary<byte, byte[]> Load()
    {
        var m = new SortedDictionary<byte, byte[]>();
        if (File.Exists(MemoryFile))
        {
            var f = File.ReadAllBytes(MemoryFile);
            for (int o = 8; o + BlockSize < f.Length; o += BlockSize + 1) m[f[o]] = f[(o + 1)..(o + 1 + BlockSize)];
            return m;
        }
        // заводская рация: пустая память, Radio ID 0, калибровка своя у каждой рации
        var rnd = new Random();
        foreach (byte id in Ids)
        {
            var d = new byte[BlockSize];
            if (id >= 0xC0) rnd.NextBytes(d);
            else if (id != 0) Array.Fill(d, (byte)0xFF);
            m[id] = d;
        }
        mem = m;
        Save();
        return m;
    }

    void Save() => File.WriteAllBytes(MemoryFile,
        [.. "DM32CPS1"u8, .. mem!.SelectMany(b => b.Value.Prepend(b.Key))]);
}
