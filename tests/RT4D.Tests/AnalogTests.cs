/*
 * Unit and headless-UI tests for the two analog models, T6 and UV-82. The unit tests check that
 * channel frequencies round-trip through the memory image and that Plan drops out-of-range and
 * excess channels with notes. They also use emulated radios on a pseudo-terminal to check
 * read/write cancellation and verification failure. The UI tests start the real window against an
 * emulator and drive it card by card through model choice, planning, writing, backups, the journal
 * and the no-answer and wrong-model paths.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using RadioCore;
using RadioStubs;
using RT4DApp;

namespace RT4D.Tests;

public class AnalogTests
{
    /// <summary>
    /// A zero Tx means simplex, so the channel transmits on its Rx frequency.
    /// </summary>
    static AChannel Ch(string name, double rx, double tx = 0, bool narrow = false) =>
        new() { Name = name, Rx = rx, Tx = tx == 0 ? rx : tx, Narrow = narrow };

    // частота ложится в 4 байта BCD младшими разрядами вперёд, в единицах 10 Гц, и читается обратно
    [Theory]
    [InlineData("t6", 446.00625, new byte[] { 0x25, 0x06, 0x60, 0x44 })]
    [InlineData("uv82", 145.5125, new byte[] { 0x50, 0x12, 0x55, 0x14 })]
    public void BcdFrequencies(string kind, double mhz, byte[] bcd)
    {
        // 446.00625 MHz is 44 600 625 tens of hertz, and taking digit pairs from the low end gives
        // 25, 06, 60, 44.
        var r = AnalogRadio.ByKind(kind)!;
        // A blank 4 KiB image of 0xFF stands for empty memory, so the only channel read back is
        // the one just applied.
        var img = Enumerable.Repeat((byte)0xFF, 0x1000).ToArray();
        var plan = r.Plan([Ch("A", mhz, narrow: true)], []);
        var got = r.Apply(img, plan);
        // The first channel record starts at byte 16 on T6 and at byte 0 on UV-82, so the slice is
        // that record's frequency field.
        int o = kind == "t6" ? 16 : 0;
        Assert.Equal(bcd, got[o..(o + 4)]);
        var back = Assert.Single(r.Channels(got));
        // The comparison is to five decimals, which is 10 Hz at MHz scale, the resolution BCD
        // storage keeps.
        Assert.Equal(mhz, back.Rx, 5);
        Assert.True(back.Narrow);
    }

    // вне диапазонов – заметка и мимо; лишние сверх ёмкости – заметка и обрезка; имена на экране
    [Fact]
    public void Planning()
    {
        // Twenty channels from 440.0125 to 440.25 MHz, one at 145.5 MHz and one receiving at 446.1
        // but transmitting at 851 MHz, 22 in all.
        var all = Enumerable.Range(1, 20).Select(i => Ch("Штаб-" + i, 440 + i * 0.0125))
            .Append(Ch("Отряд Север", 145.5)).Append(Ch("Сот", 446.1, 851.0)).ToList();
        var notes = new List<string>();
        // For T6 (400–520 MHz) both the 145.5 channel and the 851 MHz transmitter fall out, which
        // leaves 20 for 16 slots, so only the first 16 are kept.
        var t6 = new T6().Plan(all, notes);
        Assert.Equal(16, t6.Count);
        // T6 stores no names, so every planned channel shows an empty name.
        Assert.All(t6, c => Assert.Equal("", c.Shown));
        // The out-of-range note comes before the capacity note.
        Assert.Equal(["2 канал(ов) вне 400–520 МГц – T6 их не принимает", "каналов 20, вмещает 16 – записаны первые 16"], notes);

        notes.Clear();
        var uv = new Uv82().Plan(all, notes);
        // UV-82 also covers 136–174 MHz, so only the 851 MHz transmitter is dropped and 21
        // channels fit.
        Assert.Equal(21, uv.Count);
        Assert.Equal(["1 канал(ов) вне 136–174 и 400–520 МГц – UV-82 их не принимает"], notes);
        // Names are transliterated to upper-case Latin and shortened, so "Отряд Север", now the
        // 21st entry, shows as "OTRYAD".
        Assert.Equal("SHTAB-1", uv[0].Shown);
        Assert.Equal("OTRYAD", uv[20].Shown);
    }

    // сверка – по хранимым байтам (что T6 не хранит, проверяет запись в UI-тесте); потерянный байт – ошибка
    [Fact]
    public void VerifyStoredBytes()
    {
        using var box = new Sandbox();
        using var stub = new T6Radio(box.State);
        string port = stub.Start();
        // With the t6.worn marker in the stub's state folder, the write is expected to end in a
        // FlashException reporting a mismatch.
        File.WriteAllText(Path.Combine(box.State, "t6.worn"), "");
        var t6 = new T6();
        var img = t6.Read(port, new NoUi(), () => false, false);
        var want = t6.Apply(img, t6.Plan([Ch("1", 433.5), Ch("2", 434.0, narrow: true)], []));
        Assert.Contains("не сошлась", Assert.Throws<FlashException>(() => t6.WriteAndVerify(port, want, new NoUi(), () => false)).Message);
    }

    // «Отмена» прерывает чтение и запись между блоками
    [Fact]
    public void Cancel()
    {
        using var box = new Sandbox();
        using var stub = new Uv82Radio(box.State);
        string port = stub.Start();
        var uv = new Uv82();
        // The cancel callback returns true on its 21st call, so the abort comes after a number of
        // block checks, not at the first one.
        int n = 0;
        Assert.Equal("отменено", Assert.Throws<FlashException>(() => uv.Read(port, new NoUi(), () => ++n > 20, false)).Message);
        // A full, uncancelled read gives the image that is written back in the next step.
        var img = uv.Read(port, new NoUi(), () => false, true);
        // The counter is reset so that the write gets its own 20 polls before cancelling.
        n = 0;
        Assert.Equal("отменено", Assert.Throws<FlashException>(() => uv.WriteAndVerify(port, uv.Apply(img, []), new NoUi(), () => ++n > 20)).Message);
    }
}

/// <summary>
/// Each test opens the real main window against an emulated radio and follows the cards a user
/// would see.
/// </summary>
public class AnalogUiTests
{
    // рация на кабеле (эмулятор), кодплаг-образец из stubs/files – программа работает без сервера
    static MainView Open(Sandbox box, PtyRadio stub)
    {
        // The codeplug sample goes into the data folder, and settings.ini points to it.
        File.Copy(Stubs.Served("codeplug.bin"), Path.Combine(box.Data, "master.bin"));
        File.AppendAllText(Path.Combine(box.Data, "settings.ini"), "codeplug=master.bin\n");
        // RADIO_PORT must be set before the window opens so that the program uses the emulator's
        // port.
        Environment.SetEnvironmentVariable("RADIO_PORT", stub.Start());
        return Ui.Open();
    }

    /// <summary>
    /// Only visible TextBlocks count, and a null Text becomes an empty string.
    /// </summary>
    static IEnumerable<string> Texts(MainView v) => v.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? "");

    static string Journal(Sandbox box) => File.ReadAllText(Path.Combine(box.Data, "журнал.csv"));

    [AvaloniaFact]
    public void T6ReadPlanWriteVerify()
    {
        using var box = new Sandbox();
        using var stub = new T6Radio(box.State);
        // The radio starts with one 435 MHz channel so that the backup can be compared with known
        // bytes.
        var was = new T6().Apply(Enumerable.Repeat((byte)0xFF, 0x400).ToArray(), [new AChannel { Name = "1", Rx = 435, Tx = 435 }]);
        File.WriteAllBytes(Path.Combine(box.State, "t6.bin"), was);   // что в рации до записи
        var v = Open(box, stub);
        v.Card("Какая у вас рация?");
        var titles = AnalogRadio.Models.Select(m => m.Title).ToArray();
        // Some combo box on the card must list exactly the model titles, in the same order as
        // AnalogRadio.Models.
        Assert.Contains(v.GetVisualDescendants().OfType<ComboBox>(), c => c.Items.Cast<string>().SequenceEqual(titles));
        v.Press("Turbosky T6");
        v.Card("Turbosky T6: записать каналы", 60);
        // The chosen model is saved to settings.ini as radio=t6.
        Assert.Contains("radio=t6", File.ReadAllText(Path.Combine(box.Data, "settings.ini")));
        Assert.Contains("4 канал(ов) вне 400–520 МГц", v.CardText);
        Assert.Contains("каналов 18, вмещает 16", v.CardText);
        Assert.Contains("446.00625", Texts(v));
        Assert.Contains("435.00000", Texts(v));
        v.Answer("Turbosky T6: записать", "Записать");
        v.Card("Готово", 90);
        // Exactly one T6 backup must exist, and it must hold the radio's memory from before the
        // write.
        Assert.Equal(was, File.ReadAllBytes(Directory.GetFiles(Path.Combine(box.Data, "бэкапы"), "T6-*.bin").Single()));
        Assert.Contains("Turbosky T6: каналы;;OK", Journal(box));
        // After the write the emulator's memory holds the 16 channels T6 can hold.
        Assert.Equal(16, new T6().Channels(File.ReadAllBytes(Path.Combine(box.State, "t6.bin"))).Count);
        v.Answer("Готово", "Следующая рация");
        // "Следующая рация" returns to the connect card for the same model.
        v.Card("Подключите Turbosky T6");
    }

    [AvaloniaFact]
    public void Uv82WithSettings()
    {
        using var box = new Sandbox();
        using var stub = new Uv82Radio(box.State);
        var v = Open(box, stub);
        bool closed = false;
        v.CloseRequested += () => closed = true;
        v.Answer("Какая у вас рация?", "Baofeng UV-82");
        v.Card("Baofeng UV-82: записать каналы", 60);
        Assert.Contains("SVYAZ-1", Texts(v));
        Assert.DoesNotContain("Шумоподавление (SQL)", Texts(v));
        // The UV-82 settings stay hidden until this button is clicked, and the click is raised
        // directly as a routed event.
        var show = v.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Показать настройки UV-82");
        show.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Contains("Шумоподавление (SQL)", Texts(v));
        v.Answer("Baofeng UV-82: записать", "Записать");
        v.Card("Готово", 90);
        var mem = File.ReadAllBytes(Path.Combine(box.State, "uv82.bin"));
        Assert.Equal(22, new Uv82().Channels(mem).Count);
        // Each UV-82 setting must end up in memory as its Value at its Addr.
        Assert.All(Uv82.Settings, s => Assert.Equal(s.Value, mem[s.Addr]));
        Assert.Contains("Baofeng UV-82: каналы;;OK", Journal(box));
        v.Answer("Готово", "Готово");
        // The final "Готово" asks the window to close.
        Assert.True(closed);
    }

    // выбрана UV-82, на кабеле T6: программа предлагает переключиться и продолжает с ней
    [AvaloniaFact]
    public void OtherModelOnCable()
    {
        using var box = new Sandbox();
        using var stub = new T6Radio(box.State);
        var v = Open(box, stub);
        v.Answer("Какая у вас рация?", "Baofeng UV-82");
        v.Answer("Подключена Turbosky T6, а выбрана Baofeng UV-82", "Переключить", 90);
        v.Card("Turbosky T6: записать каналы", 60);
        Assert.Contains("radio=t6", File.ReadAllText(Path.Combine(box.Data, "settings.ini")));
    }

    [AvaloniaFact]
    public void NotAnswering()
    {
        using var box = new Sandbox();
        using var stub = new T6Radio(box.State);
        // The t6.unplugged marker keeps the emulated radio from answering, so the check ends on
        // the "не отвечает" card.
        File.WriteAllText(Path.Combine(box.State, "t6.unplugged"), "");
        var v = Open(box, stub);
        v.Answer("Какая у вас рация?", "Turbosky T6");
        v.Answer("Подключите Turbosky T6", "Проверить рацию", 90);
        v.Card("Turbosky T6 не отвечает", 90);
        Assert.Contains("не ответила на вход в режим программирования", v.CardText);
    }
}
