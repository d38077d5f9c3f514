/*
 * Writes the master codeplug's analog channels into an analog radio that has already been read. It
 * loads the master codeplug and asks the radio object for a plan and a patched image. It then
 * shows the planned channels next to the radio's current channels and, after confirmation, saves
 * the image as read to the backups folder before writing. The write and its read-back check run
 * inside Busy with the cable timer stopped, and the outcome goes to the journal. ChannelTable and
 * Table build the read-only grids used by these dialogs and by the UV-82 settings view.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    /// <summary>Аналоговая рация прочитана: аналоговые каналы кодплага – в неё, с проверкой.</summary>
    async Task AnalogFlow(AnalogRadio radio, byte[] img, string port)
    {
        // Without a master codeplug there is nothing to take channels from, so the flow ends after
        // one dialog.
        string master = MasterCodeplugPath();
        if (master == null)
        {
            await Ask(radio.Model + ": нет кодплага", "Рация прочитана, но кодплага в программе пока нет – каналы брать неоткуда. О доступе сообщит администратор.", "Назад");
            return;
        }
        List<AChannel> all;
        // A codeplug that fails to parse is reported through Explain, and the flow ends before the
        // radio is touched.
        try { all = Rt4d.AnalogChannels(ReadMaster(master)); }
        catch (Exception e) { await Ask("Кодплаг не читается", Explain(e), "Назад"); return; }
        var title = MasterTitle(master);

        // Plan picks the channels this model gets and may append notes for the dialog. Apply turns
        // the read image plus the plan into want, which is both what gets written and what the
        // read-back is compared against.
        var notes = new List<string>();
        var plan = radio.Plan(all, notes);
        var want = radio.Apply(img, plan);
        var now = radio.Channels(img);   // что в рации сейчас – это будет заменено
        // The "on screen" column appears only when at least one channel has a non-empty Shown
        // name.
        Inputs(ChannelTable(plan, ServerClient.Descriptions, plan.Any(c => c.Shown != "")),
            new TextBlock { Text = now.Count > 0 ? "Сейчас в рации:" : "Сейчас в рации каналов нет." },
            ChannelTable(now, ServerClient.Descriptions, now.Any(c => c.Shown != "")));
        var r = await Ask(radio.Model + ": записать каналы кодплага «" + title + "»",
            $"В рацию будут записаны {plan.Count} аналоговых каналов из {all.Count}" + (radio.Kind == "uv82" ? " и настройки UV-82" : "") + ". Остальные каналы рации будут стёрты." +
            (notes.Count > 0 ? "\n\n• " + string.Join("\n• ", notes) : "") + "\n\nПосле записи программа прочитает рацию и сверит.",
            "Записать", "Назад");
        Inputs();
        if (r != "Записать") return;

        // копия прочитанной памяти – в «бэкапы», до записи
        string dir = Path.Combine(AppPaths.DataDir, "бэкапы");
        Directory.CreateDirectory(dir);
        // The file name is the model kind in upper case plus the local time to the second. The
        // image is saved before any write starts, so a failed write still leaves the previous
        // memory on disk.
        File.WriteAllBytes(Path.Combine(dir, $"{radio.Kind.ToUpperInvariant()}-{DateTime.Now:yyyyMMdd-HHmmss}.bin"), img);

        var t0 = DateTime.Now;
        string fail = null;
        // The cable timer stays stopped for the whole write and is restarted in finally, whether
        // the write succeeds, fails or is cancelled.
        cableTimer.Stop();
        try
        {
            await Busy("Записываю " + radio.Model + "…", "Не отключайте и не выключайте рацию. После записи программа прочитает её и сверит.",
                (ui, c) => radio.WriteAndVerify(port, want, ui, c));
        }
        catch (Exception e) { fail = Explain(e); }
        finally { cableTimer.Start(); }
        var secs = (int)(DateTime.Now - t0).TotalSeconds;
        // The journal gets the elapsed seconds, channel count and title on success, or the
        // explained error text on failure.
        Journal.Write(0, "", radio.Model + ": каналы", fail == null ? "OK" : "ОШИБКА", fail ?? $"{secs} с; {plan.Count} каналов; «{title}»");
        if (fail != null)
        {
            await Ask("Не получилось записать", fail + "\n\nВыключите и включите рацию и нажмите «Проверить рацию» снова. Копия прежней памяти рации – в папке «бэкапы».", "Назад");
            return;
        }

        Inputs(CanUnplug());
        var fin = await Ask("Готово", $"{radio.Model}: {plan.Count} каналов кодплага «{title}» записаны за {secs} с – проверено.", "Готово", "Следующая рация");
        Inputs();
        // Only "Готово" closes the view; any other answer simply returns.
        if (fin == "Готово") Close();
    }

    // Таблица каналов: имя, имя на экране (если рация их показывает), частоты, полоса, описание с сервера
    Control ChannelTable(List<AChannel> channels, Dictionary<string, string> descriptions, bool shown)
    {
        // The heading set must match the row arrays built below: six columns with the on-screen
        // name, five without.
        var heads = shown
            ? new[] { "Канал", "На экране", "Приём, МГц", "Передача, МГц", "Полоса", "Описание" }
            : new[] { "Канал", "Приём, МГц", "Передача, МГц", "Полоса", "Описание" };
        // A Tx of zero or less is left blank, and the description is looked up by channel name,
        // blank when absent.
        var rows = channels.Select(c => (shown ? new[] { c.Name, c.Shown } : new[] { c.Name })
            .Concat(new[] { Mhz(c.Rx), c.Tx > 0 ? Mhz(c.Tx) : "", c.Narrow ? "узкая" : "", descriptions.GetValueOrDefault(c.Name, "") }).ToArray());
        return new ScrollViewer { MaxHeight = 320, Content = Table(heads, rows) };
    }

    /// <summary>
    /// Always five decimals in invariant culture, so 145.5 prints as 145.50000 whatever the system
    /// locale.
    /// </summary>
    static string Mhz(double f) => f.ToString("0.00000", CultureInfo.InvariantCulture);

    // Настройки, которые программа ставит в UV-82
    Control BuildUv82SettingsTable() => new StackPanel
    {
        Spacing = 8,
        Children =
        {
            new TextBlock { Text = "Программа записывает в Baofeng UV-82 вместе с каналами:", FontWeight = FontWeight.SemiBold },
            Table(new[] { "Настройка", "Значение" }, Uv82.Settings.Select(s => new[] { s.Name, s.Shown }))
        }
    };

    /// <summary>
    /// Headings become row 0 in semibold, and each heading gets one Auto-width column, so every row
    /// is expected to have no more cells than there are headings.
    /// </summary>
    static Grid Table(string[] heads, IEnumerable<string[]> rows)
    {
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions(string.Join(",", heads.Select(_ => "Auto"))) };
        int y = 0;
        foreach (var row in rows.Prepend(heads))
        {
            g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (int x = 0; x < row.Length; x++)
            {
                var t = new TextBlock { Text = row[x], Margin = new Thickness(0, 2, 16, 2), FontWeight = y == 0 ? FontWeight.SemiBold : FontWeight.Normal };
                Grid.SetRow(t, y);
                Grid.SetColumn(t, x);
                g.Children.Add(t);
            }
            y++;
        }
        return g;
    }
}
