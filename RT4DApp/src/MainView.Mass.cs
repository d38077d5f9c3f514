/*
 * Runs mass programming. It first gathers what can be written: the master RT-4D codeplug for the
 * selected cable port, any locally stored TYT codeplugs, and the Radio ID policy. A loop inside
 * Busy then polls the cable and USB and hands each radio it finds to MassRt4d or MassTyt. Each of
 * these handles one radio, reports through the shared MassJob, and blocks until that radio is
 * disconnected. The loop ends only on cancel, after which the totals go to the journal and a final
 * dialog.
 */
using Avalonia.Controls;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    // Массовая запись: рация за рацией – RT-4D на кабеле и TYT по USB, пока человек не остановит
    async Task MassMode()
    {
        // ServerId and ServerName come from the server record when there is one; 0 and empty make
        // each radio keep its own ID and name.
        string master = MasterCodeplugPath();
        var job = new MassJob
        {
            Master = master != null ? ReadMaster(master) : null,
            Title = master == null ? null : MasterTitle(master),
            Tyt = new Dictionary<string, byte[]>(),
            ServerId = server?.RadioId ?? 0,
            ServerName = server?.RadioName ?? "",
        };
        // Only TYT kinds that have a local file are loaded, and a missing file just leaves that
        // kind out of job.Tyt.
        foreach (var k in new[] { "tyt390", "tyt390lat", "tyt9600" })
            if (ServerClient.LocalFile(k).data is { } rdt) job.Tyt[k] = rdt;
        string port = SelectedPort;
        // The run is refused only when neither path can work. RT-4D needs both a master codeplug
        // and a selected port, while TYT needs at least one stored codeplug.
        if ((job.Master == null || port == null) && job.Tyt.Count == 0)
        {
            await Ask("Массовая запись", "Записывать нечего: нет кодплага" + (port == null ? " для TYT" : "") + " – о доступе сообщит администратор.", "Назад");
            return;
        }

        var seq = new RadioButton { Content = "Radio ID подряд, начиная с номера:", GroupName = "mass" };
        // The single-ID option is checked by default. With ServerId 0, NextId ends up 0, and the
        // per-radio methods then take the ID from the radio itself.
        var one = new RadioButton { Content = job.ServerId > 0 ? $"Один Radio ID для всех: {job.ServerId}" : "Radio ID каждой рации – её собственный", GroupName = "mass", IsChecked = true };
        var start = new TextBox { Watermark = "например 2501001", Width = 220, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
        var fw = new CheckBox { Content = "Сначала обновить прошивку RT-4D, если она другая", IsChecked = mcuPath != null, IsEnabled = mcuPath != null };
        Inputs(one, seq, start, fw);
        string err = null;
        // The dialog repeats until a valid start ID is entered or the user backs out, and err
        // carries the last validation message into the next round.
        while (true)
        {
            if (await Ask("Массовая запись",
                    (job.Master != null && port != null ? $"RT-4D на кабеле: кодплаг «{job.Title}». " : "")
                    + (job.Tyt.Count > 0 ? $"TYT по USB: кодплаги {string.Join(", ", job.Tyt.Keys)}. " : "")
                    + "\n\nПодключайте рации по одной: программа сама прочитает, запишет и проверит каждую. Отключили – подключайте следующую."
                    + (err != null ? "\n\n" + err : ""),
                    "Начать", "Назад") != "Начать")
            {
                Inputs();
                return;
            }
            job.Seq = seq.IsChecked == true;
            if (!job.Seq) break;
            // The accepted range is 1 to 16776415. For example, "2501001" passes, while "0" or
            // non-numeric text sets err and asks again.
            if (int.TryParse(start.Text?.Trim(), out job.NextId) && job.NextId > 0 && job.NextId < 16776416) break;
            err = "Radio ID – число от 1 до 16776415.";
        }
        // In single-ID mode NextId is the server ID, which may be 0, meaning each radio keeps its
        // own.
        if (!job.Seq) job.NextId = job.ServerId;
        job.Fw = fw.IsChecked == true;
        // Clearing the port turns off the RT-4D branch of the polling loop when there is no master
        // codeplug.
        if (job.Master == null) port = null;

        // по строке на устройство
        var rt4dRow = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var tytRow = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        var rows = new List<Control>();
        if (port != null) rows.Add(rt4dRow);
        if (job.Tyt.Count > 0) rows.Add(tytRow);
        Inputs(rows.ToArray());
        // Header buttons are disabled and the cable timer is stopped for the whole run; finally
        // restarts the timer and clears the inputs.
        HeaderButtons(false);
        cableTimer.Stop();
        try
        {
            await Busy("Массовая запись", "Нажмите «Отмена», когда рации кончатся.", (ui, cancel) =>
            {
                // OnChange is set inside the worker, so the counters reach the busy status each
                // time the job reports a change. It is called once right away to show the starting
                // numbers.
                job.OnChange = () => ui.Status(job.Counters());
                job.OnChange();
                var rt = new PrefixProgress(new RowProgress(rt4dRow), () => "RT-4D (" + port + "):");
                var ty = new PrefixProgress(new RowProgress(tytRow), () => "TYT (USB):");
                rt.Status("жду рацию…");
                ty.Status("жду рацию…");
                // The cable is checked first, so an RT-4D answering the ping is handled before a
                // ready TYT in the same pass. When neither is present, the loop sleeps half a
                // second.
                while (!cancel())
                {
                    if (port != null && Rt4d.Ping(port, 1)) MassRt4d(job, port, rt, cancel);
                    else if (job.Tyt.Count > 0 && TytRadio.Detect() == TytRadio.Usb.Ready) MassTyt(job, ty, cancel);
                    else Thread.Sleep(500);
                }
            });
        }
        catch (Exception) { }
        finally { cableTimer.Start(); Inputs(); }
        // Totals are journaled as OK however the loop ended, including cancel or an exception
        // swallowed by the empty catch above.
        Journal.Write(0, "", "массовая запись", "OK", job.Totals());
        await Ask("Массовая запись закончена", job.Totals(), "Готово");
    }

    // одна RT-4D: прошивка при надобности, кодплаг с Radio ID, проверка; потом ждём, пока её отключат
    void MassRt4d(MassJob job, string port, IProgress ui, Func<bool> cancel)
    {
        // id and name are read before the try so the catch can journal them. A NextId of 0 is
        // replaced by the radio's own ID below.
        int id = job.NextId;
        string name = job.ServerName;
        try
        {
            var st = Rt4d.Inspect(port, 4, ui, cancel);
            var was = st;
            // Firmware is flashed when the option is on and the radio is either in boot mode or
            // reports a version other than the bundled one.
            if (job.Fw && (st.Boot || st.Version != bundledVersion))
            {
                // ждём, пока человек включит рацию в режиме обновления (или отключит её)
                for (string ask = $"прошивка {st.Version} – выключите рацию и включите в режиме обновления прошивки…"; !st.Boot;)
                {
                    ui.Status(ask);
                    Thread.Sleep(500);
                    // The radio is inspected again every half second, with the extra false
                    // argument, until it appears in boot mode.
                    st = Rt4d.Inspect(port, 4, ui, cancel, false);
                }
                var t0 = DateTime.Now;
                var after = Rt4d.UpdateFirmware(port, mcuPath, dmrPath, uniPath, ui, cancel);
                Journal.Write(was.RadioId, was.Name ?? "", "RT-4D: прошивка", "OK",
                    $"{(int)(DateTime.Now - t0).TotalSeconds} с; V{was.Version ?? "?"} → V{after.Version}");
                // The radio is inspected again after flashing, so the checks below see the new
                // version and state.
                st = Rt4d.Inspect(port, 4, ui, cancel);
            }
            // A radio still in boot mode at this point cannot take a codeplug, so this radio
            // counts as failed.
            if (st.Boot) throw new FlashException("рация в режиме обновления прошивки – включите её обычно");
            if (id <= 0) id = st.RadioId;
            if (id <= 0 || id >= 16776416) throw new FlashException("в рации нет Radio ID (1–16776415) – запишите её отдельно");
            if (string.IsNullOrEmpty(name)) name = st.Name;
            // The write is skipped when the codeplug fingerprint, Radio ID and stored form of the
            // name already match; Done then gets 0 instead of 1.
            bool same = st.Fingerprint == Rt4d.Fingerprint(job.Master) && st.RadioId == id && st.Name == Rt4d.StoredName(name);
            if (!same) Rt4d.WriteCodeplug(port, job.Master, id, name, ui, cancel);
            Journal.Write(id, name, "массовая запись RT-4D", "OK", same ? "кодплаг уже был" : $"кодплаг «{job.Title}»");
            job.Done(same ? 0 : 1, $"RT-4D, Radio ID {id}: " + (same ? "уже была актуальна" : "записана"));
        }
        catch (Exception e) when (!cancel())
        {
            // This handler runs only when not cancelled. An error raised during cancel passes up
            // to Busy, where MassMode swallows it.
            Journal.Write(id, name, "массовая запись RT-4D", "ОШИБКА", Explain(e));
            job.Done(-1, "RT-4D: " + Explain(e));
        }
        // Waiting until the ping fails keeps the same radio from being handled again on the next
        // loop pass.
        ui.Status("отключите эту рацию и подключите следующую…");
        while (!cancel() && Rt4d.Ping(port, 1)) Thread.Sleep(800);
        ui.Status("жду рацию…");
    }

    // одна TYT: чтение, кодплаг её вида с Radio ID, запись и проверка; потом ждём, пока её отключат
    void MassTyt(MassJob job, IProgress ui, Func<bool> cancel)
    {
        int id = job.NextId;
        string name = job.ServerName, title = "TYT";
        try
        {
            // Read returns the model, firmware version and memory image. The codeplug is picked by
            // the kind derived from model and version together, so one model with different
            // firmware can need a different file.
            var (model, ver, img) = TytRadio.Read(ui, cancel);
            title = TytRadio.Title(model);
            if (!job.Tyt.TryGetValue(TytRadio.KindOf(model, ver), out var rdt))
                throw new FlashException($"нет кодплага для {title} с прошивкой {ver}");
            // ID and name fall back to what the radio's image already holds when the job supplies
            // none.
            if (id <= 0) id = TytDfu.RadioId(img);
            if (string.IsNullOrEmpty(name)) name = TytDfu.RadioName(img);
            // Apply builds the target from the read image, and ID and name are then set into it.
            // Firmware for which HasRebuild is true also gets the server's TYT profile, or 0
            // without a server.
            var want = TytDfu.Apply(img, rdt);
            TytDfu.SetRadioId(want, id);
            TytDfu.SetRadioName(want, name);
            if (TytRadio.HasRebuild(ver)) TytDfu.ApplyProfile(want, server?.TytProfile ?? 0);
            // Diff returning null means the images match, so such a radio is not written and
            // counts as already up to date.
            bool same = TytDfu.Diff(want, img) == null;
            if (!same) TytRadio.WriteAndVerify(model, want, ui);
            Journal.Write(id, name, "массовая запись TYT", "OK", $"{title}; " + (same ? "кодплаг уже был" : "кодплаг записан"));
            job.Done(same ? 0 : 1, $"{title}, Radio ID {id}: " + (same ? "уже была актуальна" : "записана"));
        }
        catch (Exception e) when (!cancel())
        {
            Journal.Write(id, name, "массовая запись TYT", "ОШИБКА", Explain(e));
            job.Done(-1, title + ": " + Explain(e));
        }
        // The wait here ends only when Detect reports no USB device at all; a device that is
        // present but not ready still blocks.
        ui.Status("отключите эту рацию и подключите следующую…");
        while (!cancel() && TytRadio.Detect() != TytRadio.Usb.None) Thread.Sleep(800);
        ui.Status("жду рацию…");
    }
}
