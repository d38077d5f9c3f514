/*
 * Drives one analog radio model over a serial link. It handles the handshake, reading and writing
 * its 1024-byte memory image in 8-byte packets, and converting between that image and channel
 * lists. Channels occupy 16 slots of 16 bytes starting at offset 16. Plan filters and trims a
 * channel list, Apply builds a new image from a read one, and WriteChannels sends that image back.
 */
using System.Text;

namespace RadioCore;

/*
 * Turbosky T6: приветствие «\x02T3OGR8M», затем «\x02» – рация отвечает 8 байтами, после чего «\x06».
 * Чтение – пакеты «R + адрес (2 байта) + 8», ответ – «W + адрес + 8 + данные»,
 * после каждого блока шлётся «\x06». Запись – пакеты «W + адрес + 8 + данные»
 * с ожиданием подтверждения.
 */
public sealed class T6 : AnalogRadio
{
    /// <summary>
    /// Slot i starts at ChBase + i*ChLen, so slot 15 spans bytes 256–271.
    /// </summary>
    private const int Size = 0x400, ChBase = 16, ChLen = 16;
    private static readonly byte[] Greeting = Encoding.ASCII.GetBytes("\x02T3OGR8M");
    private static readonly byte[] Empty =
        [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
         0xE8, 0x00, 0xFF, 0xFF];

    // 48 байт настроек рации – записываются как есть
    private static readonly byte[]? Settings = Resource("t6-settings.bin");

    public override string Model => "Turbosky T6";
    public override string Kind => "t6";
    public override int Capacity => 16;

    // в каждых 16 байтах хранятся первые 13
    protected override bool Stored(int addr) => (addr & 15) < 13;
    protected override (bool dtr, bool rts)[] Lines =>
        [(true, true), (true, false)];

    public override (int, int)[] Written => [(0, Size)];

    /// <summary>
    /// Verification covers the channel area 16–271 plus two ranges that lie inside the block Apply
    /// copies from the settings resource.
    /// </summary>
    public override (int, int)[] Verified =>
        [(ChBase, ChBase + 256), (0x3B6, 0x3B7), (0x3C0, 0x3CD)];

    protected override bool Enter(Link l, bool quick)
    {
        // After the greeting, the 0x02 request must return 8 bytes. The two short reads after 0x06
        // take up to two reply bytes and ignore them.
        if (!Greet(l, Greeting, quick))
            return false;
        SendSlow(l, [0x02]);
        if (l.ReadExact(8, 800) == null)
            return false;
        SendSlow(l, [0x06]);
        l.ReadByte(50);
        l.ReadByte(50);
        return true;
    }

    protected override byte[] ReadAll(Link l, IProgress ui, Func<bool> cancel)
    {
        // запрос чтения «\x05» – рация отвечает 6 байтами
        SendSlow(l, [0x05]);
        if (l.ReadExact(6, 800) == null)
            throw new FlashException("T6 не ответила на запрос чтения");
        SendSlow(l, [0x06]);
        l.ReadByte(50);
        l.ReadByte(50);

        var img = new byte[Size];
        ui.Status($"Читаю {Model}…");
        // Reads 128 blocks of 8 bytes. Each request is R, the high and low address bytes, then 8,
        // and the 12-byte reply must start with W and the same address, with the data at byte 4.
        // For example, o = 0x3F8 sends R 03 F8 08.
        for (int o = 0; o < Size; o += 8)
        {
            Check(cancel);
            byte[]? packet = null;
            // Up to three tries per block. Before a retry the code sleeps 100 ms and drains the
            // port, so a late reply isn't taken for the next one. A reply with a wrong header
            // counts as a failure, just like no reply.
            for (int attempt = 0;
                 attempt < 3 && (packet == null ||
                     packet[0] != 'W' || packet[1] != (byte)(o >> 8) || packet[2] != (byte)o);
                 attempt++)
            {
                if (attempt > 0)
                {
                    Thread.Sleep(100);
                    l.Drain();
                }
                SendSlow(l, [(byte)'R', (byte)(o >> 8), (byte)o, 8]);
                packet = l.ReadExact(12, 800);
            }
            // If the last try also fails, the whole read is aborted.
            if (packet == null || packet[0] != 'W' || packet[1] != (byte)(o >> 8) || packet[2] != (byte)o)
                throw new FlashException($"неверный ответ рации на блоке 0x{o:X3}");
            Array.Copy(packet, 4, img, o, 8);
            // Each block is acknowledged with 0x06 before the next request.
            SendSlow(l, [0x06]);
            l.ReadByte(50);
            l.ReadByte(50);
            ui.Bar(o + 8, Size);
        }
        return img;
    }

    protected override void WriteChannels(Link l, byte[] img, IProgress ui, Func<bool> cancel)
    {
        ui.Status($"Записываю каналы в {Model}…");
        // The whole image is sent, including the settings and unused areas, in the same packet
        // layout as the read replies.
        for (int o = 0; o < Size; o += 8)
        {
            Check(cancel);
            var packet = new byte[12];
            packet[0] = (byte)'W';
            packet[1] = (byte)(o >> 8);
            packet[2] = (byte)o;
            packet[3] = 8;
            Array.Copy(img, o, packet, 4, 8);
            SendSlow(l, packet);
            // нет подтверждения – очищаем порт и повторяем блок
            if (!WaitAck(l, packet, 1500))
            {
                l.Drain();
                SendSlow(l, packet);
                // A second failure, with the longer wait, aborts the write part-way through the
                // image.
                if (!WaitAck(l, packet, 2000))
                    throw new FlashException($"рация не подтвердила запись блока 0x{o:X3}");
            }
            ui.Bar(o + 8, Size);
        }
    }

    public override List<AChannel> Plan(List<AChannel> all, List<string> notes)
    {
        // рация принимает только 400–520 МГц
        var plan = all.Where(c => c.Rx is >= 400 and <= 520 && c.Tx is >= 400 and <= 520).ToList();
        // Channels dropped for range are counted before trimming. The cap keeps list order, so
        // with 20 channels in range the first 16 are kept.
        int skipped = all.Count - plan.Count;
        if (skipped > 0)
            notes.Add($"{skipped} канал(ов) вне 400–520 МГц – T6 их не принимает");
        if (plan.Count > Capacity)
        {
            notes.Add($"каналов {plan.Count}, вмещает {Capacity} – записаны первые {Capacity}");
            plan = plan.Take(Capacity).ToList();
        }
        foreach (var c in plan)
            c.Shown = "";
        return plan;
    }

    public override byte[] Apply(byte[] img, List<AChannel> plan)
    {
        // Apply works on a copy. The 48-byte settings resource is placed at 0x3A0–0x3CF only when
        // it loaded with exactly that length.
        var output = (byte[])img.Clone();
        if (Settings?.Length == 48)
            Settings.CopyTo(output, 0x3A0);
        // шаблон записи – первый занятый канал в памяти рации или стандартный
        byte[]? template = null;
        // The template is the first slot whose first byte isn't 0xFF. Its bytes 13–15, and the
        // bits of byte 12 kept by the mask, carry over to every written channel.
        for (int s = 0; s < Capacity && template == null; s++)
            if (img[ChBase + s * ChLen] != 0xFF)
                template = img.Skip(ChBase + s * ChLen).Take(ChLen).ToArray();
        template ??= [0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFC, 0x00, 0x05, 0xFF];
        for (int i = 0; i < Capacity; i++)
        {
            int o = ChBase + i * ChLen;
            // Slots past the plan get the empty record, so channels left out of the plan are
            // erased.
            if (i >= plan.Count)
            {
                Empty.CopyTo(output, o);
                continue;
            }
            var ch = plan[i];
            var record = (byte[])template.Clone();
            Lbcd(ch.Rx).CopyTo(record, 0);
            Lbcd(ch.Tx).CopyTo(record, 4);
            record[8] = record[9] = record[10] = record[11] = 0xFF;
            // Byte 12 keeps the template bits under 0x93, sets 0x08 and 0x60, and adds 0x04 for
            // narrow, the bit Channels reads back. For example, template byte 0xFC gives 0x90 |
            // 0x68 = 0xF8 when wide and 0xFC when narrow.
            record[12] = (byte)((record[12] & 0x93) | 0x08 | 0x60 | (ch.Narrow ? 0x04 : 0));
            record.CopyTo(output, o);
        }
        return output;
    }

    public override List<AChannel> Channels(byte[] img)
    {
        var list = new List<AChannel>();
        for (int i = 0; i < Capacity; i++)
        {
            int o = ChBase + i * ChLen;
            // A slot counts as used unless both of its first two bytes are 0xFF. Names follow slot
            // numbers from 1 and keep gaps, so used slots 1 and 3 are named 1 and 3.
            if (!(img[o] == 0xFF && img[o + 1] == 0xFF))
                list.Add(new AChannel
                {
                    Name = $"{i + 1}", Shown = "",
                    Rx = UnLbcd(img, o),
                    Tx = UnLbcd(img, o + 4),
                    Narrow = (img[o + 12] & 0x04) != 0
                });
        }
        return list;
    }
}
