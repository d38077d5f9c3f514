/*
 * Talks to a Baofeng DM-32UV over a 115200-baud serial port using the block protocol described
 * below, and converts between the radio's blocks and the codeplug file format. ReadRadio and
 * WriteAndVerify open their sessions through Connect and end each session with Leave. Plan merges
 * codeplug blocks into the memory read from the radio, Changed lists the blocks that differ, and
 * Backup saves the memory as read. ReadRadio keeps the firmware string in a static field that
 * Backup puts into the file name, so a backup taken before any read shows "?".
 */
using System.Buffers.Binary;
using System.IO.Ports;
using System.Text;

namespace RadioCore;

/*
 * Baofeng DM-32UV: память – блоки по 1024 байта с номерами 0–255.
 * Приветствие «\x02DM32UV» – рация отвечает «\x06».
 * «I» – длина (1 байт) и строка «DM-32UV|прошивка|дата сборки».
 * «L» – число блоков и их номера. «R + номер» – ответ «D + номер + 1024 байта + сумма байтов».
 * «W + номер + 1024 байта + сумма» – «\x06» записано, «\x15» отказ. «E» – выход, «\x06»;
 * после записи рация перезапускается.
 * Блоки 0xC0–0xFF – калибровка: читаются в бэкап, но никогда не пишутся.
 * Блок 0 – настройки: Radio ID (4 байта LE) с нулевого смещения. Блоки 0x10–0x1F – каналы
 * по 32 байта: имя (16 байт UTF-8), приём (4 байта LE, единицы 10 Гц), передача, флаги.
 * Файл кодплага: «DM32CPS1», затем блоки: номер (1 байт) + 1024 байта.
 */
public static class Dm32
{
    public const string Title = "Baofeng DM-32UV";
    public const int BlockSize = 1024;
    const byte Ack = 0x06, Nak = 0x15;
    static readonly byte[] Greeting = Encoding.ASCII.GetBytes("\x02DM32UV");
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("DM32CPS1");
    /// <summary>
    /// Set by the last identification in ReadRadio and shared by every later call in the process.
    /// </summary>
    static string? lastFw;

    /// <summary>
    /// Block numbers 0xC0 and up. Plan, Changed and WriteAndVerify all leave them out, so the
    /// radio's own calibration is never replaced.
    /// </summary>
    public static bool Calibration(byte id) => id >= 0xC0;

    public static (string fw, string date, Dictionary<byte, byte[]> blocks) ReadRadio(string port, IProgress ui, Func<bool> cancel)
    {
        ui.Status($"Подключаюсь к {Title}…");
        var sp = Connect(port, 4);
        try
        {
            sp.Write("I");
            // Each reply is a length byte followed by that many bytes. A missing length or a short
            // body leaves ident empty, which fails the check below.
            var n = ReadExact(sp, 1, 500);
            var s = n == null ? null : ReadExact(sp, n[0], 500);
            // The split must give exactly three parts in the form model|firmware|build date, and
            // the model must equal DM-32UV.
            var ident = s == null ? [] : Encoding.ASCII.GetString(s).Split('|');
            if (ident.Length != 3 || ident[0] != "DM-32UV")
                throw new FlashException("рация на кабеле не назвалась DM-32UV");
            lastFw = ident[1];

            ui.Status("Ищу блоки памяти…");
            sp.Write("L");
            n = ReadExact(sp, 1, 500);
            var ids = n == null ? null : ReadExact(sp, n[0], 500);
            if (ids == null || ids.Length == 0)
                throw new FlashException("рация не назвала свои блоки памяти");

            // Blocks are read in the order the radio listed them, and each one is checked by
            // ReadBlock before it is stored.
            var blocks = new Dictionary<byte, byte[]>();
            foreach (byte id in ids)
            {
                if (cancel()) throw new FlashException("чтение отменено");
                ui.Status($"Читаю блок памяти {blocks.Count + 1} из {ids.Length}…");
                blocks[id] = ReadBlock(sp, id);
                ui.Bar(blocks.Count, ids.Length);
            }
            return (ident[1], ident[2], blocks);
        }
        finally { Leave(sp); }
    }

    // Быстрая проверка: отвечает ли DM-32UV на приветствие
    public static bool Ping(string port)
    {
        try
        {
            var sp = Open(port);
            // Ping tries the greeting once. On success it sends the exit command so the radio
            // leaves programming mode; otherwise it just closes the port. Any exception, such as a
            // busy port, counts as no answer.
            if (Enter(sp, 1)) { Leave(sp); return true; }
            sp.Dispose();
        }
        catch { }
        return false;
    }

    public static void Backup(Dictionary<byte, byte[]> blocks)
    {
        // ошибка бэкапа не прерывает работу
        try
        {
            string dir = Path.Combine(AppPaths.DataDir, "бэкапы");
            Directory.CreateDirectory(dir);
            File.WriteAllBytes(Path.Combine(dir, $"DM32UV-{lastFw ?? "?"}-{DateTime.Now:yyyyMMdd-HHmmss}.bin"),
                ToCpsFile(blocks));
        }
        catch { }
    }

    /// <summary>
    /// The file is the magic header, then each block in ascending number as one id byte plus 1024
    /// data bytes, so N blocks give 8 + N × 1025 bytes.
    /// </summary>
    public static byte[] ToCpsFile(Dictionary<byte, byte[]> blocks) =>
        Magic.Concat(blocks.OrderBy(b => b.Key).SelectMany(b => b.Value.Prepend(b.Key))).ToArray();

    public static Dictionary<byte, byte[]> FromCpsFile(byte[] file)
    {
        // Rejected: files no longer than the header, files with another header, and files whose
        // body is not a whole number of 1025-byte records. For example, 8 + 2050 bytes passes and
        // gives two blocks.
        if (file.Length <= Magic.Length || !file.AsSpan(0, Magic.Length).SequenceEqual(Magic)
            || (file.Length - Magic.Length) % (BlockSize + 1) != 0)
            throw new FlashException("файл кодплага DM-32UV повреждён – скачайте его заново");
        var r = new Dictionary<byte, byte[]>();
        for (int o = Magic.Length; o < file.Length; o += BlockSize + 1)
            r[file[o]] = file[(o + 1)..(o + 1 + BlockSize)];
        return r;
    }

    // Память рации с блоками кодплага; калибровка – своя, Radio ID – данный или прежний рации
    public static Dictionary<byte, byte[]> Plan(Dictionary<byte, byte[]> cps, Dictionary<byte, byte[]> blocks, int radioId)
    {
        // Starts from copies of the radio's block arrays, so the read data stays untouched, then
        // overlays the non-calibration codeplug blocks.
        var want = blocks.ToDictionary(b => b.Key, b => (byte[])b.Value.Clone());
        foreach (var (id, data) in cps)
            if (!Calibration(id))
                want[id] = (byte[])data.Clone();
        // A positive radioId wins; otherwise the ID already in the radio's block 0 is kept. It is
        // written into block 0 only when either source has that block.
        int rid = radioId > 0 ? radioId : RadioIdOf(blocks);
        if (want.TryGetValue(0, out var settings))
            BinaryPrimitives.WriteInt32LittleEndian(settings, rid);
        return want;
    }

    /// <summary>
    /// A block counts as changed when the radio lacks it or its bytes differ. Calibration is
    /// excluded, and the result is sorted by block number.
    /// </summary>
    public static List<byte> Changed(Dictionary<byte, byte[]> want, Dictionary<byte, byte[]> blocks) =>
        want.Where(w => !Calibration(w.Key) && !(blocks.TryGetValue(w.Key, out var b) && b.SequenceEqual(w.Value)))
            .Select(w => w.Key).Order().ToList();

    public static int RadioIdOf(Dictionary<byte, byte[]> blocks) =>
        blocks.TryGetValue(0, out var s) ? BinaryPrimitives.ReadInt32LittleEndian(s) : 0;

    public static List<(string name, double rx)> Channels(Dictionary<byte, byte[]> cps)
    {
        var list = new List<(string name, double rx)>();
        // Only blocks 0x10–0x1F are scanned, as 32 slots of 32 bytes each. A slot whose receive
        // field is 0xFFFFFFFF is empty and is skipped.
        foreach (var (_, b) in cps.Where(c => c.Key is >= 0x10 and <= 0x1F).OrderBy(c => c.Key))
            for (int o = 0; o < BlockSize; o += 32)
            {
                uint rx = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(o + 16));
                if (rx == 0xFFFFFFFF) continue;
                // The name ends at the first 0x00 or 0xFF within its 16 bytes, or uses all 16 when
                // there is none. The receive value is in 10 Hz units, so 14550000 gives 145.5 MHz.
                int len = Array.FindIndex(b, o, 16, x => x is 0 or 0xFF);
                list.Add((Encoding.UTF8.GetString(b, o, (len < 0 ? o + 16 : len) - o), rx / 100000.0));
            }
        return list;
    }

    // Пишет данные блоки (кроме калибровки), переподключается и сверяет их с рацией
    public static void WriteAndVerify(string port, Dictionary<byte, byte[]> blocks, IProgress ui)
    {
        // Calibration blocks passed in are dropped here, and the rest are sent in ascending order.
        var ids = blocks.Keys.Where(id => !Calibration(id)).Order().ToList();
        ui.Status($"Записываю {Title}…");
        var sp = Connect(port, 4);
        try
        {
            for (int i = 0; i < ids.Count; i++)
            {
                // The packet is 'W', the block number, 1024 data bytes and the byte sum, 1027
                // bytes in all.
                var packet = new[] { (byte)'W', ids[i] }.Concat(blocks[ids[i]]).Append(Sum(blocks[ids[i]])).ToArray();
                sp.Write(packet, 0, packet.Length);
                // Anything but Ack within 2 s fails the whole write, and the message tells silence
                // apart from an explicit refusal.
                var a = ReadExact(sp, 1, 2000);
                if (a?[0] != Ack)
                    throw new FlashException(a == null ? $"рация не подтвердила запись блока памяти 0x{ids[i]:X2}"
                        : $"рация отказалась записать блок памяти 0x{ids[i]:X2}");
                ui.Bar(i + 1, ids.Count);
            }
        }
        finally { Leave(sp); }

        // после записи рация перезапускается – подключаюсь заново и читаю записанное
        ui.Status("Рация перезапускается – проверяю записанное…");
        // Twenty greeting tries, each waiting 300 ms, give the radio at least about six seconds to
        // come back after its restart.
        sp = Connect(port, 20);
        try
        {
            for (int i = 0; i < ids.Count; i++)
            {
                // Every written block is compared byte for byte with what the radio returns after
                // the restart.
                if (!ReadBlock(sp, ids[i]).SequenceEqual(blocks[ids[i]]))
                    throw new FlashException($"после записи блок памяти 0x{ids[i]:X2} отличается – запишите ещё раз");
                ui.Bar(i + 1, ids.Count);
            }
        }
        finally { Leave(sp); }
    }

    /// <summary>
    /// The sum wraps modulo 256, so bytes 0xFF and 0x02 give 0x01.
    /// </summary>
    static byte Sum(byte[] data) => (byte)data.Sum(b => b);

    /// <summary>
    /// Parity, data bits and stop bits stay at the SerialPort defaults (none, 8, one), and the 2 s
    /// write timeout stops a stalled write from blocking without limit.
    /// </summary>
    static SerialPort Open(string port)
    {
        // DTR/RTS не трогаем: псевдотерминал их не принимает
        var sp = new SerialPort(port, 115200) { WriteTimeout = 2000 };
        sp.Open();
        return sp;
    }

    static SerialPort Connect(string port, int tries)
    {
        var sp = Open(port);
        // On failure the port is disposed before throwing, so a later attempt can open it again.
        if (Enter(sp, tries)) return sp;
        sp.Dispose();
        throw new FlashException($"{Title} не отвечает – проверьте кабель и включите рацию");
    }

    static bool Enter(SerialPort sp, int tries)
    {
        for (int i = 0; i < tries; i++)
        {
            // Stale input is discarded before each greeting so that a leftover byte is not taken
            // for the Ack.
            sp.DiscardInBuffer();
            sp.Write(Greeting, 0, Greeting.Length);
            if (ReadExact(sp, 1, 300)?[0] == Ack) return true;
        }
        return false;
    }

    static void Leave(SerialPort sp)
    {
        // Exit is best effort. Its reply is awaited up to 300 ms but not checked, and errors are
        // ignored, so the port is disposed in every case.
        try { sp.Write("E"); ReadExact(sp, 1, 300); } catch { }
        sp.Dispose();
    }

    static byte[] ReadBlock(SerialPort sp, byte id)
    {
        // Two attempts. A reply must start with 'D' and the requested number and end with a
        // matching sum; the 1024 bytes between are returned.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            sp.DiscardInBuffer();
            sp.Write([(byte)'R', id], 0, 2);
            // BlockSize + 3 covers the 'D', the block number and the sum around the data.
            var r = ReadExact(sp, BlockSize + 3, 2000);
            if (r != null && r[0] == 'D' && r[1] == id && Sum(r[2..^1]) == r[^1])
                return r[2..^1];
        }
        throw new FlashException($"рация не отдала блок памяти 0x{id:X2}");
    }

    // n байт за ms или null
    static byte[]? ReadExact(SerialPort sp, int n, int ms)
    {
        var buf = new byte[n];
        // The deadline is wall-clock time. Each Read waits at most the time left, so partial reads
        // continue until n bytes arrive or the deadline passes.
        var until = DateTime.Now.AddMilliseconds(ms);
        for (int got = 0; got < n;)
        {
            int left = (int)(until - DateTime.Now).TotalMilliseconds;
            if (left <= 0) return null;
            sp.ReadTimeout = left;
            try { got += sp.Read(buf, got, n - got); }
            catch (TimeoutException) { return null; }
        }
        return buf;
    }
}
