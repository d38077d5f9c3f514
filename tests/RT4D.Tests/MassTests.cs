/*
 * Headless-UI tests of mass writing, in which one radio after another is written until "Отмена"
 * shows the totals. The RT-4D runs give consecutive Radio IDs from a typed start, put firmware
 * first, and keep the number for the next radio when one fails. A radio without its own Radio ID
 * fails and is left unchanged. The TYT run needs no cable, and a second pass of the same radio
 * counts as already current. Radios are plugged and unplugged by adding and removing marker files
 * in the emulator's state folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using RadioCore;
using RadioStubs;
using RT4DApp;

namespace RT4D.Tests;

public class MassTests
{
    /// <summary>
    /// Joins the text of all logical TextBlocks, hidden ones included, so that progress rows can be
    /// searched.
    /// </summary>
    static string Rows(MainView v) =>
        string.Join("\n", v.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>
    /// Cancels the run, checks the totals line, dismisses the summary and waits for the card named
    /// by next.
    /// </summary>
    static void Stop(MainView v, string totals, string next)
    {
        v.Press("Отмена");
        v.Card("Массовая запись закончена", 60);
        Assert.Contains(totals, v.CardText);
        v.Answer("Массовая запись закончена", "Готово");
        v.Card(next, 60);
    }

    // RT-4D подряд с номера: неверный номер отклонён, прошивка сначала, неудачная рация номер не тратит
    [AvaloniaFact]
    public void Rt4dConsecutiveIdsWithFirmware()
    {
        using var sb = new Sandbox();
        // The codeplug setting takes the sample's full path.
        File.AppendAllText(Path.Combine(sb.Data, "settings.ini"), "codeplug=" + Stubs.Served("codeplug.bin") + "\n");
        using var r = new Rt4dRadio(sb.State);
        string StateFile(string n) => Path.Combine(sb.State, n);
        File.WriteAllText(StateFile("rt4d.unplugged"), "");
        Environment.SetEnvironmentVariable("RADIO_PORT", r.Start());
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "Radtel RT-4D");
        v.Card("Подключите рацию", 90);
        v.Press("Массовая запись");
        v.Card("Массовая запись");
        // The last radio button selects the numbering mode whose ID is typed into the first text
        // box.
        v.GetLogicalDescendants().OfType<RadioButton>().Last().IsChecked = true;
        v.TypeInto(0, "25x");
        v.Press("Начать");
        // "25x" is not a number, so the program shows the 1 to 16776415 range and does not start.
        Ui.WaitFor(() => v.CardText.Contains("Radio ID – число от 1 до 16776415."));
        v.TypeInto(0, "2501001");
        v.Press("Начать");

        // Removing the marker plugs the radio in, and it first shows up in firmware update mode.
        File.Delete(StateFile("rt4d.unplugged"));
        Ui.WaitFor(() => Rows(v).Contains("режиме обновления"), 60);
        // The rt4d.boot marker lets the emulated radio boot after the firmware step.
        File.WriteAllText(StateFile("rt4d.boot"), "");
        Ui.WaitFor(() => v.ProgressText.Contains("Записано: 1"), 90, () => Rows(v));
        Assert.Contains("получит Radio ID 2501002", v.ProgressText);
        // The result shows the new firmware, 3.12, and the first ID, 2501001, stored in the radio.
        var st = Task.Run(() => Rt4d.Inspect(r.PortName, 3, new NoUi(), () => false)).Result;
        Assert.Equal(("3.12", 2501001), (st.Version, st.RadioId));

        // следующую отключили, не дождавшись прошивки – ошибка, номер остаётся за следующей
        File.WriteAllText(StateFile("rt4d.unplugged"), "");
        Ui.WaitFor(() => Rows(v).Contains("жду рацию"), 30);
        // Deleting rt4d.bin before plugging in again leaves the next radio without the first
        // radio's memory.
        File.Delete(StateFile("rt4d.bin"));
        File.Delete(StateFile("rt4d.unplugged"));
        Ui.WaitFor(() => Rows(v).Contains("режиме обновления"), 60);
        // Unplugging during the update makes this radio fail.
        File.WriteAllText(StateFile("rt4d.unplugged"), "");
        Ui.WaitFor(() => v.ProgressText.Contains("ошибок: 1"), 90);
        // After the failure, the next radio still gets 2501002.
        Assert.Contains("получит Radio ID 2501002", v.ProgressText);
        Stop(v, "Раций: 2. Записано: 1, уже были актуальны: 0, ошибок: 1.", "Подключите рацию");
        var log = File.ReadAllText(Journal.FilePath);
        Assert.Contains(";2501001;массовая запись RT-4D;", log);
        Assert.Contains("RT-4D: прошивка;;OK", log);
        // Only the failed radio leaves an error line in the journal.
        Assert.Single(log.Split('\n'), l => l.Contains("массовая запись RT-4D") && l.Contains(";ОШИБКА;"));
    }

    // Radio ID каждой рации – её собственный: рация без него – ошибка, в неё ничего не пишется
    [AvaloniaFact]
    public void Rt4dWithoutOwnIdIsAnError()
    {
        using var sb = new Sandbox();
        File.AppendAllText(Path.Combine(sb.Data, "settings.ini"), "codeplug=" + Stubs.Served("codeplug.bin") + "\n");
        using var r = new Rt4dRadio(sb.State);
        string StateFile(string n) => Path.Combine(sb.State, n);
        Environment.SetEnvironmentVariable("RADIO_PORT", r.Start());
        // The firmware is brought up to date beforehand, so the run goes straight to the codeplug
        // and finds no Radio ID.
        File.WriteAllText(StateFile("rt4d.boot"), "");   // прошивка уже новая, Radio ID нет
        // Exactly one MCU firmware file must be in the firmware folder.
        string mcu = Directory.GetFiles(AppPaths.FirmwareDir, "RT4D_MCU*.bin").Single();
        Task.Run(() => Rt4d.UpdateFirmware(r.PortName, mcu, null, null, new NoUi(), () => false)).Wait();
        var before = File.ReadAllBytes(StateFile("rt4d.bin"));
        File.WriteAllText(StateFile("rt4d.unplugged"), "");
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "Radtel RT-4D");
        v.Card("Подключите рацию", 90);
        v.Press("Массовая запись");
        v.Answer("Массовая запись", "Начать");
        File.Delete(StateFile("rt4d.unplugged"));
        Ui.WaitFor(() => v.ProgressText.Contains("ошибок: 1"), 90, () => Rows(v));
        File.WriteAllText(StateFile("rt4d.unplugged"), "");
        Stop(v, "Раций: 1. Записано: 0, уже были актуальны: 0, ошибок: 1.", "Подключите рацию");
        // The journal line has an empty Radio ID field and gives the missing ID as the reason.
        Assert.Single(File.ReadAllLines(Journal.FilePath), l => l.Contains("массовая запись RT-4D;;ОШИБКА;") && l.Contains("нет Radio ID"));
        // The radio's memory is byte for byte what it was, so nothing was written.
        Assert.Equal(before, File.ReadAllBytes(StateFile("rt4d.bin")));
    }

    // Без кабеля – только TYT; та же рация второй раз уже актуальна
    [AvaloniaFact]
    public void OnlyTytWithoutCable()
    {
        using var t = new TytBox();
        t.Have("tyt390lat.rdt");
        t.Plug(false);
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "TYT MD-UV390");
        // Either server card may appear first, and each has its own way to continue without the
        // server.
        Ui.WaitFor(() => v.Waiting && v.CardTitle is "Нет связи с сервером" or "Нужен код доступа");
        v.Press(v.CardTitle == "Нет связи с сервером" ? "Без кодплага" : "Без сервера");
        v.Card("Подключите TYT MD-UV390", 60);
        v.Press("Массовая запись");
        // With no cable detected, the program offers to continue with TYT radios only.
        v.Answer("Нет кабеля", "Только TYT");
        v.Answer("Массовая запись", "Начать");
        t.Plug(true);
        Ui.WaitFor(() => v.ProgressText.Contains("Записано: 1"), 120, () => Rows(v));
        t.Plug(false);
        Ui.WaitFor(() => Rows(v).Contains("жду рацию"), 30);
        t.Plug(true);
        // Plugging in the same radio again counts it as already current, not as written again.
        Ui.WaitFor(() => v.ProgressText.Contains("уже были актуальны: 1"), 120, () => Rows(v));
        Stop(v, "Раций: 2. Записано: 1, уже были актуальны: 1, ошибок: 0.", "Подключите TYT MD-UV390");
        // Both passes are journaled as OK, the written one and the already current one.
        Assert.Equal(2, File.ReadAllLines(Journal.FilePath).Count(l => l.Contains("массовая запись TYT") && l.Contains(";OK;")));
    }
}
