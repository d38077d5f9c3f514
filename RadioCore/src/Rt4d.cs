/*
 * Talks to a Radtel RT-4D over a serial cable and works on its 4352-byte codeplug images. Each
 * public step (Inspect, Ping, WriteCodeplug, UpdateFirmware) opens its own port, greets the radio
 * with Greet and then exchanges blocks through ReadBlock, ReadAll and Command. All of these read
 * replies with ReadExact. Every exchange empties the input buffer before writing, so leftover
 * bytes from an earlier reply are not taken as the answer. The cancel callback is polled through
 * Check, which aborts with a FlashException. Fingerprint, WithId, AnalogChannels and
 * LooksLikeCodeplug work on byte arrays alone and need no port.
 */
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text;

namespace RadioCore;

/*
 * Radtel RT-4D по кабелю, 115200 8N1. Приветствие «\x55RT4D» – рация отвечает 11 байтами:
 * 0x06, режим ('N' – обычный, 'B' – обновление прошивки), раскладка кодплага, версия прошивки
 * (8 байт ASCII, хвост – нули). Обычный режим: чтение «R + блок» → «W + блок + 256 байт + сумма»,
 * запись «W + блок + 256 байт + сумма» → 0x06 (0x15 – не принято), «E» – конец сеанса → 0x06.
 * Режим обновления: «F + часть (M/D/U) + длина (4 байта)» → 0x06, блоки «D + номер (2 байта)
 * + 256 байт + сумма» → 0x06, «E + сумма всех байт (4 байта)» → 0x06, «X» – перезагрузка → 0x06.
 * Сумма блока – сумма байт по модулю 256; числа – старшим байтом вперёд.
 */
public static class Rt4d
{
    /// <summary>
    /// Greet creates this from the 11-byte greeting reply, and Inspect then adds the ID, name and
    /// fingerprint read from memory.
    /// </summary>
    public sealed class RadioState
    {
        /// <summary>
        /// True only in normal mode when the layout byte equals Layout; WriteCodeplug refuses to
        /// write when it is false.
        /// </summary>
        public bool NewLayout;
        public bool Boot;              // рация в режиме обновления прошивки
        public string? Version;        // null – рацию не читали
        public int RadioId;
        public string Name = "";
        public string? Fingerprint;    // отпечаток кодплага в рации, null – кодплага нет
    }

    // Кодплаг: 17 блоков по 256 байт. «RT4DCP», раскладка, Radio ID (4 байта, младшим вперёд)
    // по 0x10, имя (16 байт UTF-8) по 0x14; каналы по 32 байта с 0x100: приём и передача
    // (4 байта, десятки Гц, младшим вперёд), флаги (бит 0 – цифровой, бит 1 – узкая полоса),
    // имя канала (16 байт UTF-8) со смещения 16. Пустой канал – FF.
    public const int Block = 256, Blocks = 17, Size = Block * Blocks, Layout = 2, Channels = 128;
    /// <summary>
    /// 128 channels of 32 bytes from 0x100 end at 0x100 + 4096 = 4352 = Size, so blocks 1–16 hold
    /// channels only.
    /// </summary>
    const int IdAt = 0x10, NameAt = 0x14, NameLen = 16, ChBase = 0x100, ChLen = 32;
    static readonly byte[] Magic = "RT4DCP"u8.ToArray();
    static readonly byte[] Hello = "\x55RT4D"u8.ToArray();
    const byte Ack = 0x06;

    /// <summary>
    /// In update mode this returns straight after the greeting, with no block read and no 'E' sent.
    /// With full false, only block 0 is read.
    /// </summary>
    public static RadioState Inspect(string port, int attempts, IProgress ui, Func<bool> cancel, bool full = true)
    {
        using var sp = Open(port);
        var st = Greet(sp, attempts, cancel)
            ?? throw new FlashException($"рация не ответила на приветствие ({attempts} попыток)");
        if (st.Boot)
            return st;
        ui.Status(full ? "Читаю рацию…" : "Узнаю Radio ID и имя рации…");
        var head = ReadBlock(sp, 0);
        // Without the magic, RadioId stays 0 and Name stays empty.
        if (head.AsSpan(0, Magic.Length).SequenceEqual(Magic))
        {
            st.RadioId = BitConverter.ToInt32(head, IdAt);
            st.Name = Text(head, NameAt, NameLen);
        }
        if (full)
        {
            ui.Status("Читаю кодплаг…");
            // Block 0 already read is passed in, so it is not requested twice.
            var img = ReadAll(sp, ui, cancel, head);
            st.Fingerprint = LooksLikeCodeplug(img) ? Fingerprint(img) : null;
        }
        // Ends the session; the acknowledgment is not checked.
        Command(sp, [(byte)'E'], 1000);
        return st;
    }

    /// <summary>
    /// Any failure, including a port that will not open, reads as false. Greetings here wait 300 ms
    /// each and cannot be cancelled.
    /// </summary>
    public static bool Ping(string port, int attempts)
    {
        try
        {
            using var sp = Open(port);
            return Greet(sp, attempts, () => false, 300) != null;
        }
        catch { return false; }
    }

    // Radio ID и имя в отпечаток не входят: у каждой рации они свои
    public static string Fingerprint(byte[] codeplug)
    {
        var c = (byte[])codeplug.Clone();
        // Zeroes 0x10 up to 0x24, the 4-byte ID and the 16-byte name, so two radios with the same
        // channels give the same fingerprint.
        Array.Clear(c, IdAt, NameAt + NameLen - IdAt);
        // Keeps the first 16 hex characters, which are the first 8 bytes of the SHA-256.
        return Convert.ToHexString(SHA256.HashData(c))[..16].ToLowerInvariant();
    }

    public static bool LooksLikeCodeplug(byte[] data) =>
        data.Length == Size && data.AsSpan(0, Magic.Length).SequenceEqual(Magic) && data[6] == Layout;

    // «RT4D_MCU_V3.12.bin» → «3.12»
    public static string? VersionFromFileName(string? path)
    {
        // The name must start with RT4D_MCU and end in .bin, and the version needs at least one
        // dot, so "RT4D_MCU_V3.bin" gives null. A null path is also matched as an empty name and
        // gives null.
        var m = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(path ?? ""), @"^RT4D_MCU.*?V?(\d+(\.\d+)+)\.bin$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // аналоговые каналы кодплага – для аналоговых раций
    public static List<AChannel> AnalogChannels(byte[] codeplug)
    {
        var list = new List<AChannel>();
        for (int i = 0; i < Channels; i++)
        {
            int o = ChBase + i * ChLen;
            uint rx = BitConverter.ToUInt32(codeplug, o);
            // All-FF receive bytes mark an empty slot, and bit 0 of the flags marks a digital
            // channel. Both are skipped.
            if (rx == uint.MaxValue || (codeplug[o + 8] & 1) != 0)
                continue;
            string name = Text(codeplug, o + 16, NameLen);
            // Frequencies are in tens of Hz, so 14552500 / 1e5 gives 145.525 MHz. An unnamed
            // channel is listed by its 1-based number, while Shown keeps the empty name.
            list.Add(new AChannel
            {
                Name = name != "" ? name : $"{i + 1}", Shown = name,
                Rx = rx / 1e5, Tx = BitConverter.ToUInt32(codeplug, o + 4) / 1e5,
                Narrow = (codeplug[o + 8] & 2) != 0
            });
        }
        return list;
    }

    /// <summary>Кодплаг с Radio ID и именем этой рации.</summary>
    public static byte[] WithId(byte[] codeplug, int id, string name)
    {
        // Works on a copy; the caller's image is not changed.
        var c = (byte[])codeplug.Clone();
        BitConverter.GetBytes(id).CopyTo(c, IdAt);
        // Clearing first leaves zeros after a short name, and Text stops at the first zero.
        Array.Clear(c, NameAt, NameLen);
        var n = Encoding.UTF8.GetBytes(name ?? "");
        int len = Math.Min(n.Length, NameLen);
        while (len > 0 && len < n.Length && (n[len] & 0xC0) == 0x80) len--;   // не рвём букву
        Array.Copy(n, 0, c, NameAt, len);
        return c;
    }

    /// <summary>Имя так, как его хранит рация: 16 байт UTF-8.</summary>
    public static string StoredName(string name) => Text(WithId(new byte[NameAt + NameLen], 0, name), NameAt, NameLen);

    /// <summary>Записывает кодплаг с Radio ID и именем, читает обратно и сверяет.</summary>
    public static void WriteCodeplug(string port, byte[] codeplug, int id, string name, IProgress ui, Func<bool> cancel)
    {
        if (!LooksLikeCodeplug(codeplug))
            throw new FlashException("файл кодплага повреждён или не для RT-4D");
        // Built before the port opens, so a bad name or image fails without touching the radio.
        var want = WithId(codeplug, id, name);
        ui.Status("Связываюсь с рацией…");
        using var sp = Open(port);
        var st = Greet(sp, 15, cancel) ?? throw new FlashException("рация не ответила на приветствие");
        if (st.Boot)
            throw new FlashException("рация в режиме обновления прошивки – включите её обычно");
        if (!st.NewLayout)
            throw new FlashException("в рации старая прошивка – кодплаг этой версии на неё не ляжет");
        // копия прежней памяти – в папку «бэкапы»
        ui.Status("Сохраняю копию памяти рации…");
        // The whole old memory is saved to a time-stamped file before any block is overwritten.
        var old = ReadAll(sp, ui, cancel, null);
        string dir = Path.Combine(AppPaths.DataDir, "бэкапы");
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, $"RT4D-{DateTime.Now:yyyyMMdd-HHmmss}.bin"), old);

        ui.Status("Записываю кодплаг…");
        for (int b = 0; b < Blocks; b++)
        {
            Check(cancel);
            // 259 bytes: 'W', block number, 256 data bytes and their sum.
            var packet = new byte[Block + 3];
            packet[0] = (byte)'W';
            packet[1] = (byte)b;
            Array.Copy(want, b * Block, packet, 2, Block);
            packet[^1] = Sum(want, b * Block, Block);
            // нет подтверждения – очищаем порт и повторяем блок
            if (!Command(sp, packet, 1500) && !Command(sp, packet, 2000))
                throw new FlashException($"рация не подтвердила запись блока {b}");
            ui.Bar(b + 1, Blocks);
        }
        ui.Status("Проверяю записанное…");
        // Read back while still in the session, then the session is closed with 'E' before the
        // comparison, so the radio leaves the session even when the check fails.
        var got = ReadAll(sp, ui, cancel, null);
        Command(sp, [(byte)'E'], 1000);
        for (int b = 0; b < Blocks; b++)
            if (!got.AsSpan(b * Block, Block).SequenceEqual(want.AsSpan(b * Block, Block)))
                throw new FlashException($"проверка не сошлась: блок {b} в рации не такой, как записан");
    }

    /// <summary>
    /// Прошивка в режиме обновления: MCU, затем DMR-модуль и шрифт, если есть; перезагрузка
    /// и ожидание, пока рация включится обычно. Возвращает Radio ID и имя после перезагрузки.
    /// </summary>
    public static RadioState UpdateFirmware(string port, string mcuPath, string? dmrPath, string? uniPath, IProgress ui, Func<bool> cancel)
    {
        // Parts go in the order M, D, U, and null paths are dropped.
        var parts = new[] { ('M', mcuPath), ('D', dmrPath), ('U', uniPath) }.Where(p => p.Item2 != null).ToList();
        // The port is closed before the reboot wait, because Ping and Inspect open it again
        // themselves.
        using (var sp = Open(port))
        {
            ui.Status("Жду рацию в режиме обновления…");
            var st = Greet(sp, 20, cancel) ?? throw new FlashException("рация не отвечает – включите её в режиме обновления прошивки");
            if (!st.Boot)
                throw new FlashException("рация включена обычно, а не в режиме обновления прошивки");
            foreach (var (part, path) in parts)
            {
                var data = File.ReadAllBytes(path!);
                string file = Path.GetFileName(path!);
                // заголовок файла: «R4FW», часть, раскладка, версия
                if (data.Length < 16 || Encoding.ASCII.GetString(data, 0, 4) != "R4FW" || data[4] != part)
                    throw new FlashException($"файл {file} – не прошивка RT-4D");
                ui.Status($"Записываю {file}…");
                if (!Command(sp, [(byte)'F', (byte)part, .. BigEndian(data.Length)], 5000))
                    throw new FlashException($"рация не приняла {file}");
                // Rounds up: a 1000-byte file gives (1000 + 255) / 256 = 4 blocks, and the last
                // carries 232 bytes.
                int n = (data.Length + Block - 1) / Block;
                for (int i = 0; i < n; i++)
                {
                    Check(cancel);
                    // 260 bytes pre-filled with 0xFF, so the unused tail of the last block is FF
                    // and counts in that block's sum.
                    var packet = Enumerable.Repeat((byte)0xFF, Block + 4).ToArray();
                    packet[0] = (byte)'D';
                    packet[1] = (byte)(i >> 8);
                    packet[2] = (byte)i;
                    Array.Copy(data, i * Block, packet, 3, Math.Min(Block, data.Length - i * Block));
                    packet[^1] = Sum(packet, 3, Block);
                    if (!Command(sp, packet, 2000) && !Command(sp, packet, 3000))
                        throw new FlashException($"рация не подтвердила блок {i} файла {file}");
                    ui.Bar(i + 1, n);
                }
                // The file sum covers only the file's own bytes, not the padding; it wraps in uint
                // and is sent as the same 32 bits.
                uint total = 0;
                foreach (byte x in data) total += x;
                if (!Command(sp, [(byte)'E', .. BigEndian((int)total)], 10000))
                    throw new FlashException($"рация не приняла {file}: контрольная сумма не сошлась");
            }
            if (!Command(sp, [(byte)'X'], 2000))
                throw new FlashException("рация не перезагрузилась после прошивки");
        }
        ui.Status("Жду, пока рация перезагрузится…");
        for (var until = DateTime.Now.AddSeconds(60); DateTime.Now < until;)
        {
            Check(cancel);
            // Polls with one greeting. Inspect in its short form then reads block 0 only. A
            // FlashException from Inspect ends the wait.
            var st = Ping(port, 1) ? Inspect(port, 3, ui, cancel, false) : null;
            // A radio that answers while still in update mode is not accepted, so the wait goes
            // on.
            if (st is { Boot: false })
                return st;
            Thread.Sleep(500);
        }
        throw new FlashException("прошивка записана, но рация не включилась – выключите и включите её");
    }

    // ---- обмен ------------------------------------------------------------------

    static SerialPort Open(string port)
    {
        // ReadTimeout here is only a start value; ReadExact sets it again for each read.
        var sp = new SerialPort(port, 115200, Parity.None, 8, StopBits.One) { ReadTimeout = 500, WriteTimeout = 2000 };
        try { sp.Open(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            sp.Dispose();
            throw new FlashException($"не открылся порт {port}: {e.Message}");
        }
        return sp;
    }

    static RadioState? Greet(SerialPort sp, int attempts, Func<bool> cancel, int ms = 500)
    {
        for (int i = 0; i < attempts; i++)
        {
            Check(cancel);
            sp.DiscardInBuffer();
            sp.Write(Hello, 0, Hello.Length);
            var r = ReadExact(sp, 11, ms);
            // A missing, short or unknown reply uses up one attempt instead of failing.
            if (r == null || r[0] != Ack || (r[1] != 'N' && r[1] != 'B'))
                continue;
            return new RadioState
            {
                Boot = r[1] == 'B', NewLayout = r[1] == 'N' && r[2] == Layout,
                Version = Encoding.ASCII.GetString(r, 3, 8).TrimEnd('\0')
            };
        }
        return null;
    }

    static byte[] ReadAll(SerialPort sp, IProgress ui, Func<bool> cancel, byte[]? head)
    {
        var img = new byte[Size];
        for (int b = 0; b < Blocks; b++)
        {
            Check(cancel);
            (b == 0 && head != null ? head : ReadBlock(sp, b)).CopyTo(img, b * Block);
            ui.Bar(b + 1, Blocks);
        }
        return img;
    }

    static byte[] ReadBlock(SerialPort sp, int b)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            sp.DiscardInBuffer();
            sp.Write([(byte)'R', (byte)b], 0, 2);
            // Reply: 'W', block number, 256 data bytes and their sum. A reply that is wrong in any
            // part is asked for again, three times in all.
            var r = ReadExact(sp, Block + 3, 1000);
            if (r != null && r[0] == 'W' && r[1] == b && Sum(r, 2, Block) == r[^1])
                return r[2..^1];
        }
        throw new FlashException($"неверный ответ рации на блоке {b}");
    }

    // команда и её подтверждение
    static bool Command(SerialPort sp, byte[] data, int ms)
    {
        sp.DiscardInBuffer();
        sp.Write(data, 0, data.Length);
        var r = ReadExact(sp, 1, ms);
        // Anything but 0x06, including 0x15 for refused, gives false.
        return r != null && r[0] == Ack;
    }

    static byte[]? ReadExact(SerialPort sp, int n, int ms)
    {
        var r = new byte[n];
        // The timeout applies to each Read call, so a reply that keeps coming can take longer than
        // ms in total. On a timeout, bytes already received are dropped.
        sp.ReadTimeout = ms;
        try
        {
            for (int got = 0; got < n;)
                got += sp.Read(r, got, n - got);
            return r;
        }
        catch (TimeoutException) { return null; }
    }

    static byte Sum(byte[] d, int o, int n)
    {
        int s = 0;
        for (int i = 0; i < n; i++) s += d[o + i];
        // Wraps modulo 256: 0x80 + 0x90 = 0x110 gives 0x10.
        return (byte)s;
    }

    /// <summary>
    /// Most significant byte first: 4352 becomes 00 00 11 00.
    /// </summary>
    static byte[] BigEndian(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static string Text(byte[] d, int o, int n)
    {
        int len = 0;
        while (len < n && d[o + len] != 0 && d[o + len] != 0xFF) len++;
        return Encoding.UTF8.GetString(d, o, len);
    }

    static void Check(Func<bool> cancel)
    {
        if (cancel()) throw new FlashException("отменено");
    }
}
