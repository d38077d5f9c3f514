/*
 * Window start checks: the first card lists every model, help points to the data folder, journal
 * and backups, and cable discovery reads emulated ports from RADIO_PORT.
 */
using RadioCore;

namespace RT4D.Tests;

public class StartTests
{
    // Первый экран: карточка выбора рации с кнопкой на каждую модель
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void FirstCardOffersEveryModel()
    {
        using var sb = new Sandbox();
        var v = Ui.Open();
        v.Card("Какая у вас рация?");
        // Models is walked as pairs, and only the title part must be a button label.
        foreach (var (_, title) in AnalogRadio.Models)
            Assert.Contains(title, v.ButtonLabels);
        Assert.Contains("Не знаю – определить", v.ButtonLabels);
    }

    // «Справка» на шаге рации: как подключить и где журнал и копии
    [Avalonia.Headless.XUnit.AvaloniaFact]
    public void HelpTellsWhereJournalAndBackupsAre()
    {
        using var sb = new Sandbox();
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "Radtel RT-4D");
        v.Answer("Нет связи с сервером", "Без кодплага");
        v.Answer("Подключите рацию", "Справка");
        v.Card("Справка");
        Assert.Contains(AppPaths.DataDir, v.CardText);
        Assert.Contains("бэкапы", v.CardText);
        Assert.Contains("журнал.csv", v.CardText);
    }

    // Кабели-эмуляторы из RADIO_PORT
    [Fact]
    public void EmulatedPortsAreListedAsCables()
    {
        using var sb = new Sandbox();
        // The variable holds several ports separated by ';', and Discover keeps their order, so
        // Best picks the first one in this case.
        Environment.SetEnvironmentVariable("RADIO_PORT", "/dev/pts/7;/dev/pts/8");
        var found = Cables.Discover();
        Assert.Equal(["/dev/pts/7", "/dev/pts/8"], found.Select(c => c.Port));
        Assert.Equal("/dev/pts/7", Cables.Best(found)!.Port);
    }
}
