using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RadioCore;
using RadioStubs;
using RT4DApp;

namespace RT4D.Tests;

public class Dm32UiTests
{
    static MainView Open(Dm32Radio radio)
    {
        // The port must be set before the window is created.
        Environment.SetEnvironmentVariable("RADIO_PORT", radio.Start());
        return Ui.Open();
    }

    /// <summary>
    /// The emulator keeps its memory in dm32.bin in CPS-file form, so it is read with FromCpsFile.
    /// </summary>
    static Dictionary<byte, byte[]> Memory(Sandbox box) =>
        Dm32.FromCpsFile(File.ReadAllBytes(Path.Combine(box.State, "dm32.bin")));

    // Пишет кодплаг, ждёт «Готово», проверяет бэкап, журнал и нетронутую калибровку
    static void Write(MainView v, Sandbox box, Dm32Radio radio, string title)
    {
        v.Card("Baofeng DM-32UV: записать кодплаг «" + title + "»", 60);
        var before = Memory(box);
        Assert.Contains("Прошивка DM-32UV: V1.08 (дата сборки 2024-03-18)",
            string.Join("\n", v.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text)));
        // The backup is made before the write, and its name carries the firmware version; exactly
        // one must exist.
        Assert.Single(Directory.GetFiles(Path.Combine(box.Data, "бэкапы"), "DM32UV-V1.08-*.bin"));
        Assert.Contains("12 каналов", v.CardText);
        v.Press("Записать");
        v.Answer("Готово", "Следующая рация", 60);
        var after = Memory(box);
        Assert.Equal(before[0xC0], after[0xC0]);
        Assert.Equal(before[0xC1], after[0xC1]);
        Assert.False(File.Exists(radio.CalibrationLog));
        Assert.Contains("DM-32UV: кодплаг;;OK", File.ReadAllText(Journal.FilePath));
        // записано снова – уже в рации
        v.Answer("Подключите Baofeng DM-32UV", "Проверить рацию");
        v.Card("Baofeng DM-32UV: кодплаг «" + title + "» уже в рации", 60);
    }

    [AvaloniaFact]
    public void Check_downloads_after_code_confirmed_writes_verifies_then_finds_it_in_radio()
    {
        using var st = new Stand();
        foreach (var f in Directory.GetFiles(Path.Combine(Stubs.Dir, "files")))   // файлы сервера-заглушки
            File.Copy(f, Path.Combine(st.Files, Path.GetFileName(f)));
        ServerClient.Code = st.Server.FirstCode;   // код с прошлого запуска
        using var radio = new Dm32Radio(st.Box.State);
        var v = Open(radio);
        v.Answer("Какая у вас рация?", "Baofeng DM-32UV");
        // Declining the RT-4D codeplug offer leads on to the code prompt for the DM-32UV codeplug.
        v.Answer("Доступен кодплаг", "Не сейчас");   // кодплаг RT-4D
        v.Card("Введите код доступа", 60);
        v.TypeInto(0, st.Server.FirstCode);
        v.Press("Продолжить");
        // The expected card title is the codeplug name served in dm32.name, without surrounding
        // whitespace.
        Write(v, st.Box, radio, File.ReadAllText(Stubs.Served("dm32.name")).Trim());
    }

    [AvaloniaFact]
    public void Other_model_check_finds_dm32_while_t6_is_chosen()
    {
        using var box = new Sandbox();
        using var radio = new Dm32Radio(box.State);
        var v = Open(radio);
        v.Answer("Какая у вас рация?", "Turbosky T6");
        v.Answer("Нет связи с сервером", "Без кодплага");
        v.Answer("Подключена Baofeng DM-32UV, а выбрана Turbosky T6", "Переключить", 90);
        // This card is matched by its text rather than its title, with up to 60 seconds allowed
        // for detection.
        Ui.WaitFor(() => v.CardText.Contains("кодплага для неё в программе нет"), 60, () => v.CardText);
        Assert.Contains("прошивка V1.08", v.CardText);
    }
}
