/*
 * Tests for the RT-4D flow: they drive the program window and the RT-4D driver against a radio on
 * a serial port, and steer that radio through marker files in the sandbox state folder. rt4d.boot
 * means update mode, rt4d.unplugged means silent, and rt4d.bin holds its memory. Start points the
 * program at the radio through RADIO_PORT and, when asked, at the master codeplug through
 * settings.ini. Prepare and Read call the driver directly on a pool thread to set up or check the
 * radio. Each test builds its own Sandbox and radio, so no state crosses between tests.
 */
using Avalonia.Headless.XUnit;
using RadioCore;
using RadioStubs;
using RT4DApp;

namespace RT4D.Tests;

public class Rt4dTests
{
    static string Master => Stubs.Served("codeplug.bin");
    static string Fw(string pattern) => Directory.GetFiles(AppPaths.FirmwareDir, pattern).Single();
    static string StateFile(Sandbox sb, string name) => Path.Combine(sb.State, name);

    // программа с рацией на кабеле, выбрана RT-4D; с codeplug – мастер-кодплаг из settings.ini
    static MainView Start(Sandbox sb, Rt4dRadio r, bool codeplug = true)
    {
        // Appending the line puts the master codeplug in the settings without a server; tests that
        // pass codeplug false get the server card instead (see
        // SilentRadio_NotAnswering_WithReason).
        if (codeplug) File.AppendAllText(Path.Combine(sb.Data, "settings.ini"), "codeplug=" + Master + "\n");
        // StartTests shows this variable becoming the list of cables, so the program finds exactly
        // this radio's port.
        Environment.SetEnvironmentVariable("RADIO_PORT", r.PortName);
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "Radtel RT-4D");
        return v;
    }

    // драйвер – вне потока окна, как в программе (Busy)
    static T Off<T>(Func<T> f) => Task.Run(f).GetAwaiter().GetResult();
    /// <summary>
    /// The cancel callback always answers false; Driver_RefusesWrongFiles_CancelsAndPingsQuietly
    /// shows that answering true makes Inspect throw "отменено".
    /// </summary>
    static Rt4d.RadioState Read(Rt4dRadio r) => Off(() => Rt4d.Inspect(r.PortName, 3, new NoUi(), () => false));

    // новая прошивка и кодплаг в рации – через сам драйвер, как их оставила бы программа
    static void Prepare(Sandbox sb, Rt4dRadio r, byte[] codeplug, int id, string name) => Off(() =>
    {
        // The boot marker must be in place first: without it the firmware write is refused, as
        // OldLayout_CodeplugRefused_ForcedFirmwareNeedsUpdateMode shows. The firmware must come
        // before the codeplug because WriteCodeplug refuses old firmware.
        File.WriteAllText(StateFile(sb, "rt4d.boot"), "");
        Rt4d.UpdateFirmware(r.PortName, Fw("RT4D_MCU*.bin"), null, null, new NoUi(), () => false);
        Rt4d.WriteCodeplug(r.PortName, codeplug, id, name, new NoUi(), () => false);
        return 0;
    });

    [AvaloniaFact]
    public void FactoryRadio_FirmwareThenCodeplug_ThenNextRadioReadByItself()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        var v = Start(sb, r);
        // No Prepare, so the radio is still factory: firmware V2.05 and no codeplug.
        v.Card("Нужно обновить прошивку");
        Assert.Contains("V2.05", v.CardText);
        Assert.Contains("в рации нет", v.CardText);
        v.Press("Обновить прошивку");
        v.Card("режим обновления");
        // The marker is written just before "Дальше", as if the person switched the radio on in
        // update mode while the card waited.
        File.WriteAllText(StateFile(sb, "rt4d.boot"), "");
        v.Press("Дальше");
        v.Card("Нужен Radio ID");
        v.TypeInto(0, "2501001");
        v.Press("Дальше");
        v.Card("Готово");
        Assert.Contains("Прошивка V3.12 записана", v.CardText);
        Assert.Contains("Radio ID 2501001", v.CardText);
        // The marker is gone after the update, so the next steps see a radio started normally.
        Assert.False(File.Exists(StateFile(sb, "rt4d.boot")));
        var st = Read(r);
        Assert.Equal(("3.12", true, 2501001), (st.Version, st.NewLayout, st.RadioId));
        // The fingerprint ignores the Radio ID and name (see
        // Codeplug_FingerprintIgnoresIdAndName_ChannelsAndFormatChecked), so it matches the master
        // even after 2501001 was written in.
        Assert.Equal(Rt4d.Fingerprint(File.ReadAllBytes(Master)), st.Fingerprint);
        var log = File.ReadAllText(Journal.FilePath);
        Assert.Contains("RT-4D: прошивка;;OK", log);
        Assert.Contains("RT-4D: кодплаг;;OK", log);

        // следующая: эту отключили, вместо неё подключили заводскую
        v.Press("Следующая рация");
        // The unplugged marker silences the radio until the program reports it is waiting.
        // Deleting rt4d.bin then leaves a radio with factory contents, and removing the marker
        // brings it back, so the same firmware card must appear again.
        File.WriteAllText(StateFile(sb, "rt4d.unplugged"), "");
        Ui.WaitFor(() => v.ProgressText.Contains("Жду следующую"));
        File.Delete(StateFile(sb, "rt4d.bin"));
        File.Delete(StateFile(sb, "rt4d.unplugged"));
        v.Card("Нужно обновить прошивку");
        Assert.Contains("V2.05", v.CardText);
    }

    [AvaloniaFact]
    public void OtherCodeplug_WrittenWithRadiosOwnIdAndName_ThenMasterIsRecognised()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        var other = File.ReadAllBytes(Master);
        // Flipping one bit changes the fingerprint, as the 0x108 case in the codeplug test shows,
        // so the radio holds a codeplug other than the master.
        other[0x100] ^= 1;
        Prepare(sb, r, other, 777, "Сокол");
        var v = Start(sb, r);
        v.Card("Записать кодплаг");
        Assert.Contains("Radio ID 777, имя «Сокол»", v.CardText);
        Assert.Contains("в рации другой", v.CardText);
        v.Press("Записать кодплаг");
        v.Card("Готово");
        Assert.Contains("Radio ID 777, имя «Сокол», кодплаг «codeplug.bin» записан", v.CardText);
        var was = Rt4d.WithId(other, 777, "Сокол");   // копия прежней памяти
        // The backup must be byte for byte the radio's memory before the write, which is the
        // changed codeplug carrying ID 777 and «Сокол».
        Assert.Contains(Directory.GetFiles(Path.Combine(sb.Data, "бэкапы")), f => File.ReadAllBytes(f).SequenceEqual(was));
        var st = Read(r);
        Assert.Equal((777, "Сокол"), (st.RadioId, st.Name));
        Assert.Equal(Rt4d.Fingerprint(File.ReadAllBytes(Master)), st.Fingerprint);
    }

    [AvaloniaFact]
    public void BadRadioId_RefusalShown_ThenGoodOneWritten()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        var other = File.ReadAllBytes(Master);
        other[0x100] ^= 1;
        // ID 0 with an empty name is what makes the program ask for a Radio ID.
        Prepare(sb, r, other, 0, "");
        var v = Start(sb, r);
        v.Answer("Записать кодплаг", "Записать кодплаг");
        v.Card("Нужен Radio ID");
        // 16776416 is one above the stated ceiling and is refused; 16776415, the ceiling itself,
        // is accepted below.
        v.TypeInto(0, "16776416");
        v.Press("Дальше");
        v.Card("Нужен Radio ID");
        Assert.Contains("Radio ID – число от 1 до 16776415.", v.CardText);
        v.TypeInto(0, "16776415");
        v.Press("Дальше");
        v.Card("Готово");
        Assert.Equal(16776415, Read(r).RadioId);
    }

    [AvaloniaFact]
    public void MasterInRadio_NothingToDo()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        // Only the ID differs from the master, and the fingerprint skips it, so the radio counts
        // as already holding the master.
        Prepare(sb, r, File.ReadAllBytes(Master), 5, "");
        var v = Start(sb, r);
        v.Card("Рация проверена");
        Assert.Contains("уже в рации", v.CardText);
        Assert.Contains("Следующая рация", v.ButtonLabels);
    }

    [AvaloniaFact]
    public void OldLayout_CodeplugRefused_ForcedFirmwareNeedsUpdateMode()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        // With no Prepare the radio has factory firmware and the old layout, so the codeplug write
        // first sends the person back to the firmware step.
        var v = Start(sb, r);
        v.Answer("Нужно обновить прошивку", "Назад");
        v.Answer("Подключите рацию", "Записать кодплаг");
        v.Answer("Сначала прошивка", "Назад");
        v.Answer("Подключите рацию", "Обновить прошивку");
        v.Answer("режим обновления", "Дальше");   // а рация включена обычно
        v.Card("Прошивка не записана");
        Assert.Contains("не в режиме обновления", v.CardText);
        Assert.Contains("RT-4D: прошивка;;ОШИБКА", File.ReadAllText(Journal.FilePath));
        // A refused update leaves no memory file at all, so nothing was written to the radio.
        Assert.False(File.Exists(StateFile(sb, "rt4d.bin")));
    }

    [AvaloniaFact]
    public void SilentRadio_NotAnswering_WithReason()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        // The radio is silent from the start, and with no codeplug or server the program only has
        // the radio check to fail.
        File.WriteAllText(StateFile(sb, "rt4d.unplugged"), "");
        var v = Start(sb, r, codeplug: false);
        v.Answer("Нет связи с сервером", "Без кодплага");
        v.Answer("Подключите рацию", "Проверить рацию", 60);
        v.Card("Рация не отвечает", 60);
        Assert.Contains("рация не ответила на приветствие", v.CardText);
    }

    [Theory]
    [InlineData("RT4D_MCU_V3.12.bin", "3.12")]
    [InlineData("FM100B_V1.2.3_45.bin", null)]
    [InlineData(null, null)]
    public void VersionFromFileName(string path, string want) => Assert.Equal(want, Rt4d.VersionFromFileName(path));

    [Fact]
    public void Codeplug_FingerprintIgnoresIdAndName_ChannelsAndFormatChecked()
    {
        var m = File.ReadAllBytes(Master);
        Assert.True(Rt4d.LooksLikeCodeplug(m));
        Assert.Equal(Rt4d.Fingerprint(m), Rt4d.Fingerprint(Rt4d.WithId(m, 123, "Длинное имя рации")));
        var c = (byte[])m.Clone();
        c[0x108] ^= 2;
        Assert.NotEqual(Rt4d.Fingerprint(m), Rt4d.Fingerprint(c));
        // One byte short fails the format check, and so does byte 6 set to 1 below.
        Assert.False(Rt4d.LooksLikeCodeplug(m[..^1]));
        c[6] = 1;   // старая раскладка
        Assert.False(Rt4d.LooksLikeCodeplug(c));
        // имя режется по букве, а не посреди неё
        var st = Rt4d.WithId(m, 1, "Длинное имя рации");
        // The name field is 16 bytes at 0x14. "Длинное " takes 15 UTF-8 bytes (7 Cyrillic letters
        // of 2 bytes plus a space), and the next letter would need 2 more, so it is dropped and
        // the 16th byte stays zero.
        Assert.Equal("Длинное ", System.Text.Encoding.UTF8.GetString(st, 0x14, 16).TrimEnd('\0'));

        var a = Rt4d.AnalogChannels(m);
        Assert.Equal(22, a.Count);   // два цифровых не в счёт
        // Rx is in MHz, so more than 16 of the 22 channels are between 400 and 520, with at least
        // one below 400.
        Assert.True(a.Count(x => x.Rx is >= 400 and <= 520) > 16);
        Assert.Contains(a, x => x.Rx < 400);
        var rep = a.Single(x => x.Name == "Ретр-1");
        Assert.Equal((438.5, 430.9, false, "Ретр-1"), (rep.Rx, rep.Tx, rep.Narrow, rep.Shown));
        Assert.True(a.Single(x => x.Name == "PMR1").Narrow);
    }

    [Fact]
    public void Driver_RefusesWrongFiles_CancelsAndPingsQuietly()
    {
        using var sb = new Sandbox();
        using var r = new Rt4dRadio(sb.State);
        r.Start();
        File.WriteAllText(StateFile(sb, "rt4d.boot"), "");
        // файл DMR-модуля под видом MCU – не пишется
        var e = Assert.Throws<FlashException>(() => Rt4d.UpdateFirmware(r.PortName, Fw("FM100B*.bin"), null, null, new NoUi(), () => false));
        Assert.Contains("не прошивка RT-4D", e.Message);
        File.Delete(StateFile(sb, "rt4d.boot"));
        // With the marker removed and factory firmware in the radio, the codeplug write is refused
        // as old firmware.
        e = Assert.Throws<FlashException>(() => Rt4d.WriteCodeplug(r.PortName, File.ReadAllBytes(Master), 1, "", new NoUi(), () => false));
        Assert.Contains("старая прошивка", e.Message);
        e = Assert.Throws<FlashException>(() => Rt4d.Inspect(r.PortName, 3, new NoUi(), () => true));
        Assert.Equal("отменено", e.Message);
        Assert.True(Rt4d.Ping(r.PortName, 1));
        File.WriteAllText(StateFile(sb, "rt4d.unplugged"), "");
        Assert.False(Rt4d.Ping(r.PortName, 1));
        // A port that does not exist gives false instead of an exception.
        Assert.False(Rt4d.Ping("/dev/нет-такого", 1));
    }
}
