using System.Diagnostics;
using System.Text;

namespace RadioCore;

/// <summary>
/// TYT MD-UV380/MD-UV390/MD9600 codeplug access over USB DFU.
///   Read  – ReadAll(): SetAddress + 1024-byte uploads for each region, every block read
///           twice and any block that differs reread.
///   Write – Write(): erase every sector, then 64 blocks of 1024 bytes into each.
/// Transfers carry block = 2 + block index; block 0 belongs to commands.
/// After reading, dfuIdle (state 2) is restored with dfuABORT before the next command.
/// </summary>
public sealed class TytDfu(IDfuPort port, Action<string, int, int>? progress = null)
{
    public string? Model { get; private set; }
    public string? Version { get; private set; }
    public string? BuildDate { get; private set; }
    /// <summary>
    /// This needs at least 4 bytes and an uppercase first letter, else it returns "?". Bytes 1–3
    /// print as six hex digits split 3.3, so 'A', 0x12, 0x34, 0x56 gives "A123.456".
    /// </summary>
    public static string FirmwareCode(byte[] info) =>
        info is null || info.Length < 4 || info[0] < 'A' || info[0] > 'Z'
            ? "?"
            : $"{(char)info[0]}{BitConverter.ToString(info, 1, 3).Replace("-", "")[..3]}.{BitConverter.ToString(info, 1, 3).Replace("-", "")[3..6]}";
    public int Reread { get; private set; }

    // start address and length of the two image regions: main memory, then option area.
    private static readonly int[] Starts = [0x00000000, 0x00110000];
    private static readonly int[] Lens = [0x00040000, 0x00090000];
    public const int Size = 0x000D0000;
    public const int LangSector = 0x00040000;
    public const int LangOffset = 0x90A0;
    public const int V5LangExtra = 0x90B0;
    public const int IntroPic = 0x2082;        // bit 0x10 = show the boot/idle picture
    public const int PicSector = 0x00100000;
    public const int PicW = 160, PicH = 128;
    public const int RdtSize = 852533;
    private const int SettingsStart = 0x2000;
    // Sectors to erase, then write, in order.
    private static readonly int[] Sectors =
        [0x00000000, 0x00010000, 0x00020000, 0x00030000, 0x00110000,
         0x00120000, 0x00130000, 0x00140000, 0x00150000, 0x00160000,
         0x00170000, 0x00180000, 0x00190000];

    public void Enter()
    {
        // Left-over state is cleared before the first command, and 0x91 0x01 must precede the
        // queries.
        Recover();
        Cmd(0x91, 0x01);
        var info = Query(0x01, 32);       // model at +0
        var fw = Query(0x02, 4);
        var date = Query(0x03, 24);
        // Model is the first 8 bytes of the answer, cut at the first zero.
        Model = Encoding.ASCII.GetString(info, 0, 8).Split('\0')[0];
        Version = FirmwareCode(fw);
        BuildDate = Encoding.ASCII.GetString(date).Split('\0')[0];
    }

    public static readonly string[] Models = ["MD-UV380", "MD-UV390", "MD9600"];
    public bool Supported => Models.Contains(Model);

    private static byte[] StatusOrThrow(IDfuPort d) =>
        d.Status() ?? throw new DfuException("рация отключилась от USB");

    /// <summary>Bring the device back to idle state; used after every command.</summary>
    private void Recover()
    {
        // StatusOrThrow throws when the radio is gone, so every Recover also checks that it is
        // still attached.
        StatusOrThrow(port);
        port.ClrStatus();
        StatusOrThrow(port);
        port.ClrStatus();
        StatusOrThrow(port);
    }

    private void Cmd(byte cmd, byte arg)
    {
        port.Dnload(0, [cmd, arg], null);
        Recover();
    }

    /// <summary>Command whose answer comes back as an upload on block 0.</summary>
    private byte[] Query(byte sel, int len)
    {
        Cmd(0xA2, sel);
        // Recover and Abort run between the upload request and fetching its data.
        return port.Upload(0, len, () => { Recover(); port.Abort(); });
    }

    private void Wait(string step, int timeoutMs, params byte[] ok)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeoutMs)
        {
            var s = StatusOrThrow(port);
            // Byte 0 is the DFU status and byte 4 the state. Success needs status 0 and one of the
            // states the caller accepts.
            if (s[0] == 0 && ok.Contains(s[4])) return;
            if (s[4] == 10)                  // error state: clear it
            {
                // Only write steps fail at once on an error status, and firmware writes count
                // because their step also starts with "запись". Erase, address and read steps
                // clear the error and keep polling until the timeout.
                if (s[0] != 0 && step.StartsWith("запись"))
                    throw new DfuException(step + ": ошибка рации " + s[0]);
                port.ClrStatus();
                continue;
            }
            // Bytes 1–3 are the little-endian poll timeout, and the sleep is kept between 10 ms
            // and 10 s.
            Thread.Sleep(Math.Max(10, Math.Min(s[1] | s[2] << 8 | s[3] << 16, 10000)));
        }
        throw new DfuException(step + ": рация не ответила");
    }

    /// <summary>
    /// Command 0x21 is followed by the 32-bit address, low byte first, and erase (0x41) uses the
    /// same layout.
    /// </summary>
    private void SetAddress(int a, Action? after = null)
        => port.Dnload(0, [0x21, (byte)a, (byte)(a >> 8), (byte)(a >> 16), (byte)(a >> 24)], after);

    /// <summary>Put the device back into dfuIDLE. Required before the next command.</summary>
    private void ToIdle()
    {
        port.Abort();
        var s = StatusOrThrow(port);
        if (s[0] != 0 || s[4] != 2) throw new DfuException("рация не вернулась в ожидание");
    }

    /// <summary>
    /// Whole image after two passes; blocks that differ between them are reread until a
    /// reading matches one of the passes.
    /// </summary>
    public byte[] ReadAll(string stage, Func<bool>? cancel)
    {
        var a = Pass(stage, 1, cancel);
        var b = Pass(stage, 2, cancel);
        Reread = 0;
        // 832 blocks of 1024 bytes cover Size (0xD0000) exactly.
        for (int i = 0; i < Size / 1024; i++)
        {
            int o = i * 1024;
            if (Same(a, b, o)) continue;
            // This is the inverse of ImgOff: image offset 0x40000 is radio address 0x110000.
            int addr = o < Lens[0] ? o : Starts[1] + o - Lens[0];
            byte[]? good = null;
            for (int t = 0; t < 8 && good is null; t++)
            {
                var x = ReadBlock(addr);
                // A reading that matches neither pass is copied into b, so the next attempt is
                // also accepted if it repeats that reading. After 8 attempts with no match the
                // read fails.
                if (Same(x, 0, a, o) || Same(x, 0, b, o)) good = x;
                else Buffer.BlockCopy(x, 0, b, o, 1024);
            }
            if (good is null) throw new DfuException($"блок 0x{addr:X6} читается каждый раз по-разному");
            Buffer.BlockCopy(good, 0, a, o, 1024);
            Reread++;
        }
        return a;
    }
    private static bool Same(byte[] a, byte[] b, int o) => Same(a, o, b, o);
    private static bool Same(byte[] a, int ao, byte[] b, int bo)
    {
        for (int i = 0; i < 1024; i++) if (a[ao + i] != b[bo + i]) return false;
        return true;
    }

    /// <summary>One pass over both regions; back to idle afterwards.</summary>
    private byte[] Pass(string stage, int n, Func<bool>? cancel)
    {
        var img = new byte[Size];
        int done = 0;
        // Progress counts 1024-byte blocks per pass: 0xD0000 / 1024 = 832.
        int total = Lens.Sum() / 512 / 2;
        for (int r = 0; r < 2; r++)
        {
            // SetAddress needs dfuIDLE, and the upload of the previous region does not leave the
            // radio there.
            if (r > 0) ToIdle();
            SetAddress(Starts[r]);
            Recover();
            for (int i = 0; i < Lens[r]; i += 1024)
            {
                if (cancel is not null && cancel()) { ToIdle(); throw new DfuException("отменено"); }
                // Block 2 is the first 1024 bytes after SetAddress. The callback waits for state 2
                // or 9 before the data are fetched.
                Buffer.BlockCopy(port.Upload((ushort)(i / 1024 + 2), 1024, () => Wait("чтение", 10000, 2, 9)),
                                 0, img, (r == 0 ? 0 : Lens[0]) + i, 1024);
                progress?.Invoke(stage + n, ++done, total);
            }
        }
        ToIdle();
        return img;
    }

    /// <summary>Single 1024-byte block; radio returns to idle afterwards.</summary>
    private byte[] ReadBlock(int addr)
    {
        SetAddress(addr);
        Recover();
        var b = port.Upload(2, 1024, () => Wait("чтение", 10000, 2, 9));
        ToIdle();
        return b;
    }

    /// <summary>
    /// Write a complete image: erase every sector, then 64 blocks of 1024 bytes into each.
    /// </summary>
    public void Write(byte[] img)
    {
        if (img.Length != Size) throw new DfuException("образ для записи – не " + Size + " байт");
        // Every sector is erased before any block is written.
        for (int i = 0; i < Sectors.Length; i++)
        {
            int a = Sectors[i];
            port.Dnload(0, [0x41, (byte)a, (byte)(a >> 8), (byte)(a >> 16), (byte)(a >> 24)],
                        () => Wait("стирание", 30000, 2, 5));
            progress?.Invoke("erase", i + 1, Sectors.Length);
        }
        int done = 0;
        for (int i = 0; i < Sectors.Length; i++)
        {
            SetAddress(Sectors[i], () => Wait("адрес записи", 30000, 2, 5));
            // Maps a sector address to its image offset, so 0x120000 is image 0x50000. Thirteen
            // sectors of 64 blocks give 832 blocks, the whole image.
            int off = Sectors[i] < Lens[0] ? Sectors[i] : Lens[0] + Sectors[i] - Starts[1];
            for (int k = 0; k < 64; k++)
            {
                var buf = new byte[1024];
                Buffer.BlockCopy(img, off + k * 1024, buf, 0, 1024);
                port.Dnload((ushort)(k + 2), buf, () => Wait("запись", 30000, 2, 5));
                progress?.Invoke("write", ++done, Sectors.Length * 64);
            }
        }
        FinishWrite();
    }

    /// <summary>
    /// Zero-length download, then poll the status until the radio is idle or done, then abort.
    /// </summary>
    private void FinishWrite()
    {
        // The zero-length download ends the transfer. A status call that throws or finds the radio
        // gone ends the polling without error, and states 2, 5, 7 and 8 also count as finished.
        port.Dnload(0, [], null);
        for (int t = 0; t < 20; t++)
        {
            byte[]? s;
            try { s = port.Status(); }
            catch (DfuException) { break; }
            if (s is null) break;
            if (s[0] != 0) throw new DfuException("ошибка завершения записи " + s[0]);
            if (s[4] == 2 || s[4] == 5 || s[4] == 7 || s[4] == 8) break;
            Thread.Sleep(Math.Max(10, s[1] | s[2] << 8 | s[3] << 16));
        }
        try { port.Abort(); } catch (DfuException) { }
    }

    /// <summary>Raw answer to query 0x05.</summary>
    public byte[] TestData() => Query(0x05, 512);

    private static byte[] Addr(byte cmd, int a) => [cmd, (byte)a, (byte)(a >> 8), (byte)(a >> 16), (byte)(a >> 24)];

    /// <summary>Read one 64 KiB sector.</summary>
    public byte[] ReadSector(int addr)
    {
        SetAddress(addr);
        Recover();
        var b = new byte[65536];
        for (int i = 0; i < 64; i++)
            Buffer.BlockCopy(port.Upload((ushort)(i + 2), 1024, () => Wait("чтение", 10000, 2, 9)), 0, b, i * 1024, 1024);
        ToIdle();
        return b;
    }

    /// <summary>
    /// Write one sector: erase, SetAddress, 64 Dnload blocks, and a zero-length Dnload to commit.
    /// </summary>
    private void WriteSector(int addr, byte[] data)
    {
        port.Dnload(0, Addr(0x41, addr), () => Wait("стирание", 30000, 2, 5));
        SetAddress(addr, () => Wait("адрес записи", 30000, 2, 5));
        for (int i = 0; i < 64; i++)
        {
            var buf = new byte[1024];
            Buffer.BlockCopy(data, i * 1024, buf, 0, 1024);
            port.Dnload((ushort)(i + 2), buf, () => Wait("запись", 30000, 2, 5));
        }
        FinishWrite();
    }

    /// <summary>Language byte of the option sector.</summary>
    public int Language() => ReadSector(LangSector)[LangOffset];

    /// <summary>
    /// Write the language byte by rewriting the whole 64 KiB sector; with rebuild the byte
    /// at V5LangExtra is cleared too. Returns the sector as found, so the caller can put it
    /// back, or null when nothing had to change.
    /// </summary>
    public byte[]? SetLanguage(byte lang, bool rebuild = false)
    {
        if (lang > 1) throw new DfuException("язык – 0 или 1");
        var cur = ReadSector(LangSector);
        // The sector must read the same twice, so an unstable read is never written back with one
        // byte changed.
        if (!cur.SequenceEqual(ReadSector(LangSector)))
            throw new DfuException("блок языка читается по-разному – запись отменена");
        // Nothing is written when the byte already holds lang and, with rebuild, V5LangExtra is
        // already zero.
        if (cur[LangOffset] == lang && !(rebuild && cur[V5LangExtra] != 0)) return null;
        var img = (byte[])cur.Clone();
        img[LangOffset] = lang;
        if (rebuild) img[V5LangExtra] = 0;
        WriteSector(LangSector, img);
        return cur;
    }

    // Display tuning bytes per colour theme. Theme order 0=Default 1=White board 2=Record board.
    private static readonly (int Addr, byte Default, byte White, byte Record)[] V5Profile =
    [
        (0x20EE, 92, 88, 88), (0x20EF, 250, 49, 49),
        (0x2095, 2, 2, 2), (0x3F800, 2, 2, 2), (0x3F801, 213, 213, 213), (0x2096, 2, 4, 2),
        (0x3FC10, 86, 86, 86), (0x3FC11, 53, 53, 53), (0x3FC12, 85, 85, 85),
        (0x3FC13, 73, 73, 73), (0x3FC14, 1, 1, 1), (0x3FC15, 37, 5, 37),
        (0x3FC16, 0, 0, 0), (0x3FC17, 0, 0, 0), (0x3FC18, 148, 148, 148),
        (0x3FC19, 134, 166, 134), (0x3FC1A, 127, 127, 127), (0x3FC1B, 156, 156, 156),
    ];

    /// <summary>Apply the display tuning of a theme to a full image.</summary>
    public static void ApplyProfile(byte[] img, int profile)
    {
        foreach (var (a, dflt, white, record) in V5Profile)
            img[ImgOff(a)] = profile switch { 1 => white, 2 => record, _ => dflt };
    }

    /// <summary>256-colour RGB palette from the embedded resource.</summary>
    public static byte[] Palette => Resource("tyt-palette.act");

    /// <summary>Write the picture sector built by PictureSector.</summary>
    public void WritePicture(byte[] pixels) => WriteSector(PicSector, PictureSector(pixels));

    /// <summary>Full 64 KiB picture sector exactly as WritePicture writes it: 0xFF fill,
    /// the embedded header at the start and the palette indices at offset 768.</summary>
    public static byte[] PictureSector(byte[] pixels)
    {
        if (pixels.Length != PicW * PicH) throw new DfuException("картинка – не 160×128");
        var data = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
        Resource("tyt-picture-header.bin").CopyTo(data, 0);
        // Pixel indices fill offsets 768 to 21247 (768 + 20480), and everything after them stays
        // 0xFF.
        pixels.CopyTo(data, 768);
        return data;
    }

    /// <summary>True when more than 60% of horizontally neighbouring pixels differ by at most
    /// 6 in every channel.</summary>
    public static bool IsFlat(byte[] rgb)
    {
        int equal = 0;
        for (int y = 0; y < PicH; y++)
            for (int x = 0; x + 1 < PicW; x++)
            {
                // Each pixel takes three bytes, and rgb must hold at least 160 × 128 × 3 bytes.
                // Only horizontal pairs are compared, 159 per row.
                int i = (y * PicW + x) * 3;
                if (Math.Abs(rgb[i] - rgb[i + 3]) <= 6 && Math.Abs(rgb[i + 1] - rgb[i + 4]) <= 6 &&
                    Math.Abs(rgb[i + 2] - rgb[i + 5]) <= 6) equal++;
            }
        // 159 × 128 = 20352 pairs, and more than 60% means at least 12212.
        return equal > (PicW - 1) * PicH * 0.6;
    }

    /// <summary>One palette index per pixel; dithering only for pictures that are not flat.</summary>
    public static byte[] ToPalette(byte[] rgb) => ToPalette(rgb, !IsFlat(rgb));

    /// <summary>Nearest palette colour, optionally with Floyd–Steinberg error diffusion.</summary>
    public static byte[] ToPalette(byte[] rgb, bool dither)
    {
        if (rgb.Length != PicW * PicH * 3) throw new DfuException("картинка – не 160×128");
        var pal = Palette;
        // Diffused error builds up in floats without clamping, so a channel can leave 0–255 before
        // it is matched.
        var err = new float[rgb.Length];
        for (int i = 0; i < rgb.Length; i++) err[i] = rgb[i];
        var o = new byte[PicW * PicH];
        for (int y = 0; y < PicH; y++)
            for (int x = 0; x < PicW; x++)
            {
                int i = (y * PicW + x) * 3, k = 0;
                float best = float.MaxValue;   // sqrt skipped: same winner
                for (int j = 0; j < 256; j++)
                {
                    float r = err[i] - pal[j * 3], g = err[i + 1] - pal[j * 3 + 1], b = err[i + 2] - pal[j * 3 + 2];
                    // This is a squared distance with weights 0.30/0.59/0.11. The palette must
                    // hold 256 RGB triples (768 bytes).
                    float d = r * r * .30f + g * g * .59f + b * b * .11f;
                    if (d < best) { best = d; k = j; }
                }
                o[y * PicW + x] = (byte)k;
                if (!dither) continue;
                for (int c = 0; c < 3; c++)
                {
                    float e = err[i + c] - pal[k * 3 + c];
                    void P(int dx, int dy, float w)
                    {
                        int nx = x + dx, ny = y + dy;
                        if (nx >= 0 && nx < PicW && ny < PicH) err[(ny * PicW + nx) * 3 + c] += e * w;
                    }
                    // These are Floyd–Steinberg weights of 7/16, 3/16, 5/16 and 1/16. Error only
                    // moves right or down, so pixels already chosen are never changed.
                    P(1, 0, 0.4375f); P(-1, 1, 0.1875f); P(0, 1, 0.3125f); P(1, 1, 0.0625f);
                }
            }
        return o;
    }

    private static byte[] Resource(string name)
    {
        using var s = typeof(TytDfu).Assembly.GetManifestResourceStream(name)!;
        var b = new byte[s.Length];
        s.ReadExactly(b);
        return b;
    }


    /// <summary> Enable the boot/idle picture by setting bit 0x10 at IntroPic in sector 0.
    /// Returning false means the bit was already set and nothing was written. </summary>
    public bool EnablePicture()
    {
        var cur = ReadSector(0);
        // Two identical reads are required before sector 0 is rewritten with the bit set.
        if (!cur.SequenceEqual(ReadSector(0)))
            throw new DfuException("настройки читаются по-разному – запись отменена");
        if ((cur[IntroPic] & 0x10) != 0) return false;
        cur[IntroPic] |= 0x10;
        WriteSector(0, cur);
        return true;
    }

    /// <summary>
    /// Segments of a firmware file: 256-byte header with the segment count at 124, bases at
    /// 128 and sizes at 132 (8 bytes apart), sizes 1 KiB aligned. Returns (base, length).
    /// </summary>
    public static (int Base, int Len)[] FirmwareSegments(byte[] bin)
    {
        if (bin is null || bin.Length < 256 ||
            Encoding.ASCII.GetString(bin, 0, 14) != "OutSecurityBin")
            throw new DfuException("это не файл прошивки TYT");
        // Header fields are read with BitConverter in machine byte order. With at most 4 segments
        // the last size field sits at 156, inside the 256-byte header.
        int n = BitConverter.ToInt32(bin, 124);
        int off = 256;
        if (n is < 1 or > 4) throw new DfuException("файл прошивки повреждён");
        var seg = new (int, int)[n];
        for (int i = 0; i < n; i++)
        {
            int b = BitConverter.ToInt32(bin, 128 + i * 8), s = BitConverter.ToInt32(bin, 132 + i * 8);
            // Segment data follow one another after the header, so sizes 0x4000 and 0x8000 put the
            // second segment at file offset 0x4100.
            if (s <= 0 || (s & 1023) != 0 || off + s > bin.Length)
                throw new DfuException("файл прошивки повреждён");
            seg[i] = (b, s); off += s;
        }
        return seg;
    }

    /// <summary>
    /// Erase units from a base: 64 KiB up to 0x100000 below 0x08000000; otherwise 16 KiB
    /// up to 0x08010000, 64 KiB up to 0x08020000, then 128 KiB up to 0x08100000.
    /// </summary>
    private static (int Start, int Len)[] FirmwareSectors(int from)
    {
        var s = new List<(int, int)>();
        if (from < 0x08000000)
        {
            // A base below 0x08000000 gets 64 KiB units up to 0x100000. A base between 0x100000
            // and 0x08000000 gets no units, so nothing is erased or written for it.
            for (int a = from; a < 0x1_00000; a += 0x10000) s.Add((a, 0x10000));
        }
        else
        {
            for (int a = from; a < 0x08100000;)
            {
                // Units run from the base to the end of the range, not just over the segment. From
                // 0x0800C000 that is one 16 KiB, one 64 KiB and seven 128 KiB units.
                int step = a < 0x08010000 ? 0x4000 : a < 0x08020000 ? 0x10000 : 0x20000;
                s.Add((a, step));
                a += step;
            }
        }
        return s.ToArray();
    }

    /// <summary>
    /// Flash firmware in DFU mode (MD-UV380/390 only): per segment, erase its sectors,
    /// then write the segment data.
    /// </summary>
    public void FlashFirmware(byte[] bin)
    {
        var seg = FirmwareSegments(bin);
        Recover();
        Cmd(0x91, 0x01);
        Model = Encoding.ASCII.GetString(Query(0x01, 32), 0, 8).Split('\0')[0];
        if (Model != "MD-UV380" && Model != "MD-UV390") throw new DfuException("прошивка – только для MD-UV380/390, подключена «" + Model + "»");
        var m = Query(0x31, 4);
        // A first answer byte of D, S, V or P marks normal mode, where flashing is refused.
        if ("DSVP".IndexOf((char)m[0]) >= 0) throw new DfuException("рация включена в обычном режиме – для прошивки включите её в режиме DFU");
        Cmd(0x91, 0x31);
        int total = seg.Sum(x => x.Len) / 1024, done = 0;
        int fileOff = 256;                // segment data follows the 256-byte header
        for (int g = 0; g < seg.Length; g++)
        {
            var (b, s) = seg[g];
            var units = FirmwareSectors(b);
            for (int i = 0; i < units.Length; i++)
            {
                port.Dnload(0, Addr(0x41, units[i].Start), () => Wait("стирание", 30000, 2, 5));
                // Erase progress restarts for each segment.
                progress?.Invoke("fwerase", i + 1, units.Length);
            }
            foreach (var (pos, len) in units)
            {
                // Only the part of each unit inside the segment is written, and the first unit
                // past the segment end stops the loop. Block numbers restart at 2 after each
                // SetAddress.
                int l = Math.Min(len, b + s - pos);
                if (l <= 0) break;
                SetAddress(pos, () => Wait("адрес записи", 30000, 2, 5));
                for (int k = 0; k < l / 1024; k++)
                {
                    var buf = new byte[1024];
                    // The file offset is the segment's start in the file plus this unit's distance
                    // from the segment base.
                    Buffer.BlockCopy(bin, fileOff + (pos - b) + k * 1024, buf, 0, 1024);
                    port.Dnload((ushort)(k + 2), buf, () => Wait("запись прошивки", 30000, 2, 5));
                    progress?.Invoke("fw", ++done, total);
                }
            }
            fileOff += s;
        }
    }

    /// <summary>Send 20 KiB of key data: command 0xDA 0x02, then 20 blocks of 1024 bytes.</summary>
    public void WriteKeys(byte[] dec)
    {
        if (dec is null || dec.Length != 20480) throw new DfuException("файл ключей – не 20480 байт");
        // All key data go to block 0, unlike the image writes, and each download waits in
        // KeysReady.
        port.Dnload(0, [0xDA, 0x02], KeysReady);
        for (int i = 0; i < 20; i++)
        {
            var buf = new byte[1024];
            Buffer.BlockCopy(dec, i * 1024, buf, 0, 1024);
            port.Dnload(0, buf, KeysReady);
            progress?.Invoke("keys", i + 1, 20);
        }
    }

    private void KeysReady()
    {
        var sw = Stopwatch.StartNew();
        for (int t = 0; t < 50 && sw.ElapsedMilliseconds < 15000; t++)
        {
            var s = StatusOrThrow(port);
            // This sleeps twice the poll timeout before checking the state. Status 14 is not an
            // error; it is cleared and polled again, for at most 50 polls or 15 s.
            int wait = (s[1] | s[2] << 8 | s[3] << 16) * 2;
            if (wait > 0) Thread.Sleep(Math.Min(wait, 10000));
            if (s[0] == 0 && s[4] == 2) return;
            if (s[0] != 0 && s[0] != 14) throw new DfuException("запись ключей: ошибка рации " + s[0]);
            port.ClrStatus();
        }
        throw new DfuException("запись ключей: рация не ответила");
    }

    /// <summary>Leave DFU mode; errors are ignored.</summary>
    public void Exit()
    {
        try
        {
            port.Dnload(0, [0x91, 0x05], null);
            for (int t = 0; t < 20; t++)
            {
                var s = port.Status();
                // When the radio vanishes from the bus, the method returns without Abort. Errors
                // while leaving are swallowed.
                if (s is null) return;
                if (s[0] == 0 && (s[4] == 2 || s[4] == 5 || s[4] == 7 || s[4] == 8)) break;
                if (s[4] == 10) port.ClrStatus();
                else Thread.Sleep(Math.Max(10, s[1] | s[2] << 8 | s[3] << 16));
            }
            port.Abort();
        }
        catch (DfuException) { }
    }

    /// <summary>
    /// Maps a radio address to its offset in a saved file. Below 0x40000 the offset is 0x2225 +
    /// addr - 0x2000, so radio 0x2000 is file 0x2225. In the option region radio 0x110000 is file
    /// 0x40235, and 0x40235 + 0x90000 = 852533 = RdtSize, so that region runs to the end of the
    /// file.
    /// </summary>
    private static int RdtOff(int addr) =>
        addr >= Lens[0] ? 0x40235 + addr - Starts[1] : 0x2225 + addr - SettingsStart;

    /// <summary>
    /// Maps a radio address to an image offset. The main region keeps its address, and the option
    /// region is packed right behind it, so radio 0x120000 becomes image 0x50000. Addresses passed
    /// in must be below 0x40000 or at least 0x110000.
    /// </summary>
    private static int ImgOff(int addr) =>
        addr >= Lens[0] ? Lens[0] + addr - Starts[1] : addr;

    public static bool LooksLikeRdt(byte[] rdt) =>
        rdt is not null && rdt.Length == RdtSize && rdt[0] == 'D' && rdt[1] == 'f' && rdt[2] == 'u';

    public static string RdtModel(byte[] rdt) =>
        Encoding.ASCII.GetString(rdt, 293, 8).Split('\0', '\u00FF')[0];

    /// <summary>Radio image with the settings of a saved file copied in; the picture bit
    /// keeps the radio's value.</summary>
    public static byte[] Apply(byte[] radio, byte[] rdt)
    {
        var img = (byte[])radio.Clone();
        // The first 0x2000 bytes keep the radio's contents. The 0x3E000 bytes run from radio
        // 0x2000 up to 0x40000.
        Buffer.BlockCopy(rdt, RdtOff(SettingsStart), img, ImgOff(SettingsStart), 0x3E000);
        Buffer.BlockCopy(rdt, RdtOff(Starts[1]), img, ImgOff(Starts[1]), Lens[1]);
        // & binds tighter than |, so every bit except 0x10 comes from the file and bit 0x10 comes
        // from the radio.
        img[ImgOff(IntroPic)] = (byte)(img[ImgOff(IntroPic)] & ~0x10 | radio[ImgOff(IntroPic)] & 0x10);
        return img;
    }

    /// <summary>
    /// The ID is a 24-bit little-endian value, and SetRadioId drops bits above 23. For example,
    /// 1234567 (0x12D687) is stored as 87 D6 12.
    /// </summary>
    public static int RadioId(byte[] img) => img[0x2084] | img[0x2085] << 8 | img[0x2086] << 16;

    /// <summary>
    /// The name is UTF-16LE, 16 characters long. A full 16-character name has no zero terminator,
    /// so all 32 bytes are returned.
    /// </summary>
    public static string RadioName(byte[] img) =>
        Encoding.Unicode.GetString(img, 0x20B0, 32).Split('\0')[0];

    public static void SetRadioId(byte[] img, int id)
    {
        img[0x2084] = (byte)id;
        img[0x2085] = (byte)(id >> 8);
        img[0x2086] = (byte)(id >> 16);
    }

    public static void SetRadioName(byte[] img, string name)
    {
        Put(img, 0x20B0, name, 16);
        // The second copy at 0x2054 holds at most 10 characters.
        Put(img, 0x2054, name.Length > 10 ? name[..10] : name, 10);
    }

    private static void Put(byte[] img, int at, string s, int chars)
    {
        if (s.Length > chars) s = s[..chars];
        var b = Encoding.Unicode.GetBytes(s);
        // The whole field is zeroed first so a shorter name leaves no tail of the old one.
        Array.Clear(img, at, chars * 2);
        Buffer.BlockCopy(b, 0, img, at, b.Length);
    }

    /// <summary>Radio address of the first differing byte, or null when the images match.</summary>
    public static string? Diff(byte[] want, byte[] got)
    {
        for (int i = SettingsStart; i < Size; i++)
        {
            // Image offsets 0x2F000–0x2FFFF are skipped, as are the first 0x2000 bytes that Apply
            // does not copy.
            if (i >= 0x2F000 && i < 0x30000) continue;
            if (want[i] != got[i])
            {
                int addr = i < Lens[0] ? i : Starts[1] + i - Lens[0];
                return $"0x{addr:X6}";
            }
        }
        return null;
    }
}
