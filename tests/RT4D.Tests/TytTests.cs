/*
 * Tests for the TYT flow over USB: reading and backing up, firmware in and out of DFU mode,
 * codeplugs, encryption keys, the boot picture and model checks. TytBox points the native radio
 * library at a Sandbox state folder. The radio keeps its memory in tyt.bin and follows the marker
 * files tyt.model, tyt.boot and tyt.unplugged, which tests change between steps. Memory and Image
 * let tests read or change that memory directly, and Read uses the program's own reader to check
 * what a write left. TytBox.Dispose clears the variable so later tests do not inherit the folder.
 */
using System.Runtime.InteropServices;
using Avalonia.Headless.XUnit;
using RadioCore;

namespace RT4D.Tests;

/// <summary>A sandbox with the stand-in TYT radio (stubs/tyt) on the bus.</summary>
public sealed class TytBox : IDisposable
{
    // The stand-in library reads RADIO_STUB_DIR with getenv: .NET keeps its own copy of the environment
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] static extern int unsetenv(string name);

    public readonly Sandbox Box;

    public TytBox(string model = "MD-UV390", bool boot = false, string? server = null)
    {
        Box = new Sandbox(server);
        setenv("RADIO_STUB_DIR", Box.State, 1);
        // The model name is written before the first contact, so the radio answers as that model
        // from the start.
        File.WriteAllText(StateFile("tyt.model"), model);
        Boot(boot);
    }

    public string StateFile(string name) => Path.Combine(Box.State, name);
    /// <summary>Person switches the radio on in DFU mode (PTT + top side button) or normally.</summary>
    public void Boot(bool dfu) { if (dfu) File.WriteAllText(StateFile("tyt.boot"), ""); else File.Delete(StateFile("tyt.boot")); }
    public void Plug(bool on) { if (on) File.Delete(StateFile("tyt.unplugged")); else File.WriteAllText(StateFile("tyt.unplugged"), ""); }

    /// <summary>The radio's memory file, made by the stand-in on first contact.</summary>
    public byte[] Memory() { using (LibusbPort.Open(3000)) { } return File.ReadAllBytes(StateFile("tyt.bin")); }

    /// <summary>Reads as the program does; the program's own reader.</summary>
    public static (string model, string version, byte[] img) Read() => TytRadio.Read(new NoUi(), () => false, 5000);

    /// <summary>A file the server stand-in hands out (stubs/files), as if downloaded before.</summary>
    public void Have(params string[] names)
    {
        foreach (var n in names) File.Copy(Stubs.Served(n), Path.Combine(Box.Data, n));
    }

    /// <summary>Changes the radio's memory as the program's image sees it (main region, then option area).</summary>
    public void Image(Action<byte[]> change)
    {
        var m = Memory();
        // The image is the first 0x40000 bytes followed by 0x110000..0x1A0000 (0x90000 bytes),
        // 0xD0000 in all; the two copies below put each part back at its own offset.
        var img = m[..0x40000].Concat(m[0x110000..0x1A0000]).ToArray();
        change(img);
        img.AsSpan(0, 0x40000).CopyTo(m);
        img.AsSpan(0x40000).CopyTo(m.AsSpan(0x110000));
        File.WriteAllBytes(StateFile("tyt.bin"), m);
    }

    public void Dispose() { unsetenv("RADIO_STUB_DIR"); Box.Dispose(); }
}

public class TytTests
{
    static string Backups(TytBox t) => Path.Combine(t.Box.Data, "бэкапы");

    /// <summary>From the start with no server: the first card (or the poll answers it), then on without the server.</summary>
    static RT4DApp.MainView Start(bool pick = false, string title = "TYT MD-UV390")
    {
        var v = Ui.Open();
        if (pick) v.Answer("Какая у вас рация?", title);
        // no server: «Нет связи с сервером» (or, with no code stored, the code card) – go on without it
        Ui.WaitFor(() => v.Waiting && (v.CardTitle == "Нет связи с сервером" || v.CardTitle == "Нужен код доступа"));
        v.Press(v.CardTitle == "Нет связи с сервером" ? "Без кодплага" : "Без сервера");
        return v;
    }

    [AvaloniaFact]
    public Task Poll_finds_radio_reads_it_and_keeps_backup_with_calibration()
    {
        using var t = new TytBox();
        var v = Start();                    // the poll answers «Какая у вас рация?» itself
        v.Answer("обновить прошивку", "Не сейчас");
        v.Card("TYT MD-UV390");
        Assert.Contains("прошивка D019.006", v.CardText);
        // The calibration copy is 0x2000 bytes starting with the 512 bytes at 0x300000 of the
        // radio's memory, and sits beside a full backup of TytDfu.Size bytes.
        var test = Directory.GetFiles(Backups(t), "*-калибровка.test").Single();
        var cal = File.ReadAllBytes(test);
        Assert.Equal(0x2000, cal.Length);
        Assert.Equal(t.Memory().AsSpan(0x300000, 512).ToArray(), cal[..512]);
        Assert.Equal(TytDfu.Size, new FileInfo(test.Replace("-калибровка.test", ".bin")).Length);

        v.Answer("TYT MD-UV390", "Назад");
        v.Answer("Подключите TYT MD-UV390", "Проверить рацию");
        v.Answer("обновить прошивку", "Не сейчас");
        v.Card("TYT MD-UV390");
        // Each read keeps its own backup, so a second check of the same radio gives two .bin
        // files.
        Assert.Equal(2, Directory.GetFiles(Backups(t), "*.bin").Length);
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task Firmware_update_refused_in_normal_mode_then_flashed_in_DFU_and_reread()
    {
        using var t = new TytBox();
        var v = Start(pick: true);
        // The radio starts normally, so the first flash must be refused; the journal checks below
        // expect that failure logged.
        v.Answer("обновить прошивку", "Обновить прошивку");
        v.Answer("Переключите рацию в режим DFU", "Дальше");
        v.Card("Рация не в режиме DFU");
        Assert.Contains("обычном режиме", v.CardText);
        v.Answer("Рация не в режиме DFU", "Ещё раз");
        t.Boot(true);
        v.Answer("Переключите рацию в режим DFU", "Дальше");
        v.Card("Прошивка обновлена");
        // After flashing the radio is switched on normally again, so the re-read sees the new
        // version D219.074.
        t.Boot(false);                      // switched on normally
        v.Press("Дальше");
        v.Card("TYT MD-UV390");
        Assert.Contains("прошивка D219.074", v.CardText);
        var log = File.ReadAllText(Journal.FilePath);
        Assert.Contains("TYT: прошивка;;ОШИБКА", log);
        // The journal records the old version and the firmware file that replaced it.
        Assert.Contains("D019.006 → TYT-D219.074-rebild-v5.15-10W.bin", log);
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task Radio_stuck_in_DFU_is_rescued_with_bundled_firmware()
    {
        // The radio starts in DFU mode, so the normal read fails and the rescue is offered.
        using var t = new TytBox(boot: true);
        var v = Start(pick: true);
        v.Answer("Рация TYT не отвечает", "Рация в режиме DFU – залить прошивку заново");
        // The chosen letter picks the bundled firmware, and the version read after (S219.074)
        // carries that letter.
        v.Answer("Какая прошивка была в рации?", "S");
        v.Answer("Переключите рацию в режим DFU", "Дальше");
        v.Answer("Прошивка залита", "Понятно");
        t.Boot(false);
        v.Answer("Подключите TYT MD-UV390", "Проверить рацию");
        v.Card("TYT MD-UV390");
        Assert.Contains("прошивка S219.074", v.CardText);
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task No_code_writes_the_basic_codeplug_keeping_id_and_name()
    {
        using var t = new TytBox();
        var v = Start(pick: true);
        v.Answer("обновить прошивку", "Не сейчас");
        v.Answer("TYT MD-UV390", "У меня нет кода");
        v.Answer("Нет кода доступа", "Записать базовый");
        v.Card("Базовый кодплаг записан", 60);
        var img = TytBox.Read().img;
        var basic = File.ReadAllBytes(Path.Combine(AppPaths.FirmwareDir, "tyt", "MD-UV390-базовый-кодплаг.rdt"));
        Assert.Equal(1000001, TytDfu.RadioId(img));
        Assert.Equal("TYT", TytDfu.RadioName(img));
        // The expected image is the read image with the basic codeplug applied and the old ID and
        // name put back; Diff returns null only when nothing differs.
        var want = TytDfu.Apply(img, basic);
        TytDfu.SetRadioId(want, 1000001);
        TytDfu.SetRadioName(want, "TYT");
        Assert.Null(TytDfu.Diff(want, img));
        return Task.CompletedTask;
    }

    [Fact]
    public void Picture_is_written_and_switched_on_only_for_the_model_plugged_in()
    {
        using var t = new TytBox();
        // Every pixel byte is i mod 251 over a full picture (PicW × PicH × 3 bytes) before it is
        // turned into the palette form.
        var px = TytDfu.ToPalette(Enumerable.Range(0, TytDfu.PicW * TytDfu.PicH * 3).Select(i => (byte)(i % 251)).ToArray());
        var e = Assert.Throws<FlashException>(() => TytRadio.WritePicture("MD9600", px, new NoUi()));
        Assert.Contains("другая рация", e.Message);
        TytRadio.WritePicture("MD-UV390", px, new NoUi());
        var mem = t.Memory();
        Assert.Equal(TytDfu.PictureSector(px), mem.AsSpan(TytDfu.PicSector, 0x10000).ToArray());
        // Bit 0x10 at IntroPic switches the picture on.
        Assert.Equal(0x10, mem[TytDfu.IntroPic] & 0x10);
    }

    [Fact]
    public void Unplugged_radio_and_wrong_modes_fail_with_a_reason()
    {
        // The radio answers as MD9600, so the MD-UV380/390 firmware is refused below even in DFU
        // mode.
        using var t = new TytBox("MD9600");
        t.Plug(false);
        Assert.Equal(TytRadio.Usb.None, TytRadio.Detect());
        Assert.Contains("не найдена", Assert.ThrowsAny<Exception>(() => TytBox.Read()).Message);
        t.Plug(true);
        Assert.Equal(TytRadio.Usb.Ready, TytRadio.Detect());
        var fw = File.ReadAllBytes(TytRadio.FirmwareFile("D")!);
        t.Boot(true);
        Assert.Contains("только для MD-UV380/390", Assert.Throws<FlashException>(() => TytRadio.FlashFirmware(fw, new NoUi())).Message);
    }

    [AvaloniaFact]
    public Task Radio_without_id_refuses_a_bad_number_then_gets_the_factory_codeplug()
    {
        using var t = new TytBox();
        t.Have("tyt390lat.rdt");
        // 0xFFFFFF as the ID makes the program ask for a Radio ID before any codeplug.
        t.Image(img => TytDfu.SetRadioId(img, 0xFFFFFF));      // never programmed
        var v = Start(pick: true);
        v.Answer("обновить прошивку", "Не сейчас");
        v.Card("Нужен Radio ID");
        v.TypeInto(0, "16776416");
        v.Press("Дальше");
        v.Card("Нужен Radio ID");
        Assert.Contains("Radio ID – число от 1 до 16776415.", v.CardText);
        v.TypeInto(0, "2501234");
        v.Press("Дальше");
        v.Card("записать кодплаг");
        Assert.Contains("Radio ID 2501234", v.CardText);
        v.Press("Заводской кодплаг (восстановление)");
        v.Answer("Заводской кодплаг", "Записать заводской");
        v.Card("Готово");
        Assert.Contains("Заводской кодплаг записан и проверен", v.CardText);
        var img = TytBox.Read().img;
        Assert.Equal(2501234, TytDfu.RadioId(img));
        var rdt = File.ReadAllBytes(Path.Combine(AppPaths.FirmwareDir, "tyt", "MD-UV390-заводской-кодплаг.rdt"));
        // The language sector must hold the 0x1000 bytes found at 0x40235 in the factory codeplug
        // file.
        Assert.Equal(rdt.AsSpan(0x40235, 0x1000).ToArray(), img.AsSpan(TytDfu.LangSector, 0x1000).ToArray());
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task Codeplug_already_in_radio_writes_only_the_keys()
    {
        using var t = new TytBox();
        t.Have("tyt390lat.rdt", "tytkeys.bin");
        var rdt = File.ReadAllBytes(Stubs.Served("tyt390lat.rdt"));
        t.Image(img =>
        {
            // The served codeplug, the ID 1000001 and the name TYT are already in the radio, so
            // only the keys are left to write.
            TytDfu.Apply(img, rdt).CopyTo(img, 0);
            TytDfu.SetRadioId(img, 1000001);
            TytDfu.SetRadioName(img, "TYT");
        });
        var v = Start(pick: true);
        v.Answer("обновить прошивку", "Не сейчас");
        v.Card("уже в рации");
        v.Press("Записать ключи");
        v.Answer("Готово", "Следующая рация");
        // The key region is 20480 bytes at 0x300200 and must equal the served key file exactly.
        Assert.Equal(File.ReadAllBytes(Stubs.Served("tytkeys.bin")), t.Memory().AsSpan(0x300200, 20480).ToArray());
        Assert.Contains("TYT: ключи;TYT;OK", File.ReadAllText(Journal.FilePath));
        // After writing the keys the same radio is checked again and still counts as current.
        v.Answer("Подключите TYT MD-UV390", "Проверить рацию");  // the next radio: the same one, still current
        v.Answer("обновить прошивку", "Не сейчас");
        v.Card("уже в рации");
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task Codeplug_on_rebuilt_firmware_clears_the_extra_language_byte()
    {
        using var t = new TytBox();
        t.Have("tyt390.rdt", "tyt390lat.rdt");
        var m = t.Memory();
        // These four bytes make the radio report firmware D219.074, which changes how the language
        // bytes are written.
        new byte[] { (byte)'D', 0x21, 0x90, 0x74 }.CopyTo(m, 0x20C010);   // прошивка D219.074
        File.WriteAllBytes(t.StateFile("tyt.bin"), m);
        var v = Start(pick: true);
        v.Answer("записать кодплаг", "Записать");
        v.Card("Готово", 60);
        m = t.Memory();
        // After the write the language byte is 1 and the extra language byte is 0.
        Assert.Equal((1, 0), (m[TytDfu.LangSector + TytDfu.LangOffset], m[TytDfu.LangSector + TytDfu.V5LangExtra]));
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task Md9600_is_read_and_gets_its_codeplug_without_keys_or_firmware()
    {
        using var t = new TytBox("MD9600");
        t.Have("tyt9600.rdt", "tytkeys.bin");
        var v = Start(pick: true, title: "TYT MD-9600");
        v.Card("TYT MD-9600: записать кодплаг");
        Assert.Contains("Radio ID 1000001, имя «TYT»", v.CardText);
        Assert.DoesNotContain("ключи", v.CardText);
        Assert.DoesNotContain("Своя картинка при загрузке", v.ButtonLabels);
        v.Press("Записать");
        v.Card("Готово", 60);
        var img = TytBox.Read().img;
        var want = TytDfu.Apply(img, File.ReadAllBytes(Stubs.Served("tyt9600.rdt")));
        TytDfu.SetRadioId(want, 1000001);
        TytDfu.SetRadioName(want, "TYT");
        Assert.Null(TytDfu.Diff(want, img));
        // The key region stays all 0xFF, so no keys were written to the MD-9600.
        Assert.All(t.Memory().AsSpan(0x300200, 20480).ToArray(), b => Assert.Equal(0xFF, b));
        return Task.CompletedTask;
    }

    [AvaloniaFact]
    public Task Codeplug_is_downloaded_after_the_code_is_confirmed_then_written_with_keys_and_language()
    {
        string state = Path.Combine(Path.GetTempPath(), "rt4d-tyt-srv-" + Guid.NewGuid().ToString("N")[..8]);
        // The server serves the folder holding the test files, so the TYT codeplug and the keys
        // are both downloadable.
        using var s = RadioServer.ServerStub.Start("http://127.0.0.1:0", state, Path.GetDirectoryName(Stubs.Served("tytkeys.bin"))!);
        using var t = new TytBox(server: s.Url);
        // A code stored but not typed in this run makes the program ask for it before the
        // download.
        ServerClient.Code = s.FirstCode;                   // kept from an earlier run
        ServerClient.CodeTypedThisRun = false;
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "TYT MD-UV390");
        v.Answer("Доступен кодплаг", "Не сейчас");
        v.Answer("обновить прошивку", "Не сейчас");
        v.Card("Введите код доступа");
        v.TypeInto(0, s.FirstCode);
        v.Press("Продолжить");
        v.Card("записать кодплаг");
        Assert.Contains("Radio ID 1000001, имя «Первый»", v.CardText);
        Assert.Contains("ключи шифрования", v.CardText);
        v.Press("Записать");
        // Answering "Нет" means the screen is not in English, and the written language byte ends
        // up 0.
        v.Answer("Посмотрите на экран рации", "Нет", 60);    // Chinese menu: set to English
        v.Card("Готово", 60);
        var m = t.Memory();
        Assert.Equal(0, m[TytDfu.LangSector + TytDfu.LangOffset]);
        Assert.Equal(File.ReadAllBytes(Stubs.Served("tytkeys.bin")), m.AsSpan(0x300200, 20480).ToArray());
        Assert.Equal(1000001, TytDfu.RadioId(m));
        Assert.Equal("Первый", TytDfu.RadioName(m));
        Assert.Contains("TYT: кодплаг;Первый;OK", File.ReadAllText(Journal.FilePath));
        try { Directory.Delete(state, true); } catch { }
        return Task.CompletedTask;
    }
}
