/*
 * Reads and writes the radio's memory image in 16-byte checksummed blocks and maps analog channels
 * into it. Enter greets the radio and checks its model reply; ReadAll fetches the whole 0xC80-byte
 * image; Plan filters and trims the channel list and sets screen names; Apply builds a new image
 * from that plan; WriteChannels sends back everything below 0xC40. Channels decodes the channel
 * slots of an image back into a list.
 */
using System.Text;

namespace RadioCore;

/*
 * Baofeng UV-82: приветствие «PROGUV82» – рация отвечает «\x06»; затем «I» – 8 байт
 * названия модели («UV-82» в начале). Чтение – «R + адрес (2 байта) + 16», ответ –
 * «D + адрес + 16 + данные + сумма данных (байт)». Запись – «W + адрес + 16 + данные + сумма»,
 * ответ «\x06» (неверная сумма – «\x15»). Через секунду тишины рация выходит из программирования.
 * Память: 0x000 – 128 каналов по 16 байт (приём и передача LBCD, тоны, флаги),
 * 0x800 – имена каналов по 8 байт, 0xC00 – настройки, 0xC40 – заводская область (не пишется).
 */
public sealed class Uv82 : AnalogRadio
{
    /// <summary>
    /// Channel records take 128 × 16 = 0x800 bytes and names 128 × 8 = 0x400 up to Setup; NameLen
    /// keeps each 8-byte name slot to at most 7 characters.
    /// </summary>
    private const int Size = 0xC80, Block = 16, Names = 0x800, Setup = 0xC00, NameLen = 7;
    private static readonly byte[] Greeting = Encoding.ASCII.GetBytes("PROGUV82");

    /// <summary>Настройки, которые программа записывает в рацию: адрес, значение, что это, как видно в меню.</summary>
    public static readonly (int Addr, byte Value, string Name, string Shown)[] Settings =
    [
        (Setup + 0, 3, "Шумоподавление (SQL)", "3"),
        (Setup + 1, 4, "Ограничение передачи (TOT)", "60 с"),
        (Setup + 2, 0, "VOX", "выкл"),
        (Setup + 3, 0, "Звук клавиш", "выкл"),
        (Setup + 4, 0, "Голосовые подсказки", "выкл"),
        (Setup + 5, 0, "Двойной приём (TDR)", "выкл"),
        (Setup + 6, 0, "Сигнал конца передачи", "выкл"),
        (Setup + 7, 1, "Показ канала", "имя"),
        (Setup + 8, 1, "Режим", "каналы (без VFO)"),
        (Setup + 9, 1, "Экономия батареи", "вкл"),
        (Setup + 10, 5, "Подсветка", "5 с"),
        (Setup + 11, 0, "Автоблокировка клавиатуры", "выкл"),
    ];

    public override string Model => "Baofeng UV-82";
    public override string Kind => "uv82";
    public override int Capacity => 128;
    protected override (bool dtr, bool rts)[] Lines => [(true, false), (false, false)];
    /// <summary>
    /// Both ranges stop at Setup + 64 = 0xC40, so the area from there to 0xC80 is neither written
    /// nor verified.
    /// </summary>
    public override (int, int)[] Written => [(0, Setup + 64)];
    public override (int, int)[] Verified => [(0, Setup + 64)];

    /// <summary>
    /// After the greeting the radio must answer the identify command with 8 bytes starting with
    /// UV-82 within the timeout, otherwise entry fails.
    /// </summary>
    protected override bool Enter(Link l, bool quick)
    {
        if (!Greet(l, Greeting, quick))
            return false;
        SendSlow(l, [(byte)'I']);
        var id = l.ReadExact(8, 800);
        return id != null && Encoding.ASCII.GetString(id).StartsWith("UV-82");
    }

    protected override byte[] ReadAll(Link l, IProgress ui, Func<bool> cancel)
    {
        var img = new byte[Size];
        ui.Status($"Читаю {Model}…");
        // Reads 0xC80 / 16 = 200 blocks. Each request is R, address high byte, address low byte,
        // 16; for block 0x810 that is R 08 10 10.
        for (int o = 0; o < Size; o += Block)
        {
            Check(cancel);
            byte[]? p = null;
            // Up to three tries per block; before a retry the link is drained so leftovers of a
            // bad reply are not read as the next answer.
            for (int attempt = 0; attempt < 3 && !Good(p, o); attempt++)
            {
                if (attempt > 0)
                    l.Drain();
                SendSlow(l, [(byte)'R', (byte)(o >> 8), (byte)o, Block]);
                // 21 bytes are expected: the 4-byte header, 16 data bytes and the checksum.
                p = l.ReadExact(Block + 5, 800);
            }
            if (!Good(p, o))
                throw new FlashException($"неверный ответ рации на блоке 0x{o:X3}");
            Array.Copy(p!, 4, img, o, Block);
            ui.Bar(o + Block, Size);
        }
        return img;
    }

    // ответ «D + адрес + 16 + данные + сумма» на запрос этого блока
    private static bool Good(byte[]? p, int o) =>
        p != null && p[0] == 'D' && p[1] == (byte)(o >> 8) && p[2] == (byte)o && p[3] == Block &&
        p[^1] == Sum(p, 4);

    /// <summary>
    /// Adds the 16 data bytes from the given offset and keeps the low byte; sixteen bytes of 0x10
    /// sum to 0x100, giving 0x00.
    /// </summary>
    private static byte Sum(byte[] p, int from)
    {
        int s = 0;
        for (int i = from; i < from + Block; i++) s += p[i];
        return (byte)s;
    }

    protected override void WriteChannels(Link l, byte[] img, IProgress ui, Func<bool> cancel)
    {
        ui.Status($"Записываю каналы и настройки в {Model}…");
        // total is 0xC40 = 3136 bytes, 196 blocks, for the single written range.
        int total = Written.Sum(r => r.Item2 - r.Item1), done = 0;
        foreach (var (from, to) in Written)
            for (int o = from; o < to; o += Block)
            {
                Check(cancel);
                // The packet mirrors a read reply: W, address, length, data and the data checksum.
                var p = new byte[Block + 5];
                p[0] = (byte)'W';
                p[1] = (byte)(o >> 8);
                p[2] = (byte)o;
                p[3] = Block;
                Array.Copy(img, o, p, 4, Block);
                p[^1] = Sum(p, 4);
                SendSlow(l, p);
                // One resend after draining, with a longer wait; a second missing acknowledgement
                // aborts the write with the block address.
                if (!WaitAck(l, p, 1500))
                {
                    l.Drain();
                    SendSlow(l, p);
                    if (!WaitAck(l, p, 2000))
                        throw new FlashException($"рация не подтвердила запись блока 0x{o:X3}");
                }
                ui.Bar(done += Block, total);
            }
    }

    /// <summary>
    /// Keeps, in order, channels whose receive and transmit frequencies both fall in the bands,
    /// cuts the list to 128 and sets Shown on the passed channels; each cut adds a note. Example:
    /// 140 channels with 10 out of band leave 130, of which the first 128 are kept.
    /// </summary>
    public override List<AChannel> Plan(List<AChannel> all, List<string> notes)
    {
        // рация принимает 136–174 и 400–520 МГц
        static bool Band(double f) => f is >= 136 and <= 174 or >= 400 and <= 520;
        var plan = all.Where(c => Band(c.Rx) && Band(c.Tx)).ToList();
        int skipped = all.Count - plan.Count;
        if (skipped > 0)
            notes.Add($"{skipped} канал(ов) вне 136–174 и 400–520 МГц – UV-82 их не принимает");
        if (plan.Count > Capacity)
        {
            notes.Add($"каналов {plan.Count}, вмещает {Capacity} – записаны первые {Capacity}");
            plan = plan.Take(Capacity).ToList();
        }
        foreach (var c in plan)
            c.Shown = ScreenName(c.Name);
        return plan;
    }

    private const string Cyr = "АБВГДЕЁЖЗИЙКЛМНОПРСТУФХЦЧШЩЪЫЬЭЮЯ";
    /// <summary>
    /// Indexed like Cyr: Ъ and Ь map to empty strings, and two-letter forms such as Ш to SH can
    /// make a name longer than its source before the 7-character cut.
    /// </summary>
    private static readonly string[] Lat =
        ["A", "B", "V", "G", "D", "E", "E", "ZH", "Z", "I", "Y", "K", "L", "M", "N", "O", "P", "R", "S", "T",
         "U", "F", "H", "C", "CH", "SH", "SH", "", "Y", "", "E", "YU", "YA"];

    // экран UV-82 показывает 7 знаков латиницей: кириллица – транслитом, прочее – пробел
    private static string ScreenName(string name)
    {
        var s = new StringBuilder();
        // Example: Штаб-1 upper-cased is ШТАБ-1, transliterated to SHTAB-1, exactly 7 characters.
        // Characters other than A–Z, digits and - + / become spaces, then the result is trimmed
        // and cut to 7 with trailing spaces removed.
        foreach (char ch in name.ToUpperInvariant())
        {
            int i = Cyr.IndexOf(ch);
            s.Append(i >= 0 ? Lat[i] : ch is >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '+' or '/' ? ch : ' ');
        }
        var r = s.ToString().Trim();
        return r.Length > NameLen ? r[..NameLen].TrimEnd() : r;
    }

    public override byte[] Apply(byte[] img, List<AChannel> plan)
    {
        // Works on a copy, so the input image is unchanged.
        var output = (byte[])img.Clone();
        for (int i = 0; i < Capacity; i++)
        {
            int o = i * Block, n = Names + i * 8;
            // All 128 slots are blanked to 0xFF first, so slots beyond the plan stay empty, which
            // Channels recognises by the 0xFF first byte.
            Array.Fill(output, (byte)0xFF, o, Block);
            Array.Fill(output, (byte)0xFF, n, 8);
            if (i >= plan.Count)
                continue;
            var ch = plan[i];
            // Receive is written at the record start and transmit at offset 4; only bit 0 of byte
            // 12 is set, for narrow.
            Lbcd(ch.Rx).CopyTo(output, o);
            Lbcd(ch.Tx).CopyTo(output, o + 4);
            output[o + 12] = (byte)(ch.Narrow ? 1 : 0);   // бит 0 – узкая полоса; мощность высокая
            // When the plan came from Plan, Shown holds at most 7 ASCII characters, so the 8-byte
            // slot keeps at least one 0xFF after it.
            Encoding.ASCII.GetBytes(ch.Shown).CopyTo(output, n);
        }
        // Settings are applied last, overwriting whatever the read image held at those addresses.
        foreach (var s in Settings)
            output[s.Addr] = s.Value;
        return output;
    }

    public override List<AChannel> Channels(byte[] img)
    {
        var list = new List<AChannel>();
        for (int i = 0; i < Capacity; i++)
        {
            int o = i * Block, n = Names + i * 8;
            // A first byte of 0xFF marks an empty slot.
            if (img[o] == 0xFF)
                continue;
            list.Add(new AChannel
            {
                Name = $"{i + 1}",
                Shown = Encoding.Latin1.GetString(img, n, 8).Split('\u00FF', '\0')[0],
                Rx = UnLbcd(img, o),
                Tx = UnLbcd(img, o + 4),
                Narrow = (img[o + 12] & 1) != 0
            });
        }
        return list;
    }
}
