/*
 * Drives the radio-connection step of the main view. RadioStep picks one action per pass: wait for
 * the next radio in a series, probe TYT over USB, auto-check the cable port, or show a connect
 * dialog and act on its answer. CheckRadio reads the selected model through its own module and
 * hands the result to the matching flow. When the selected model does not answer, OtherModel
 * probes the cable for other models and offers to switch through SetKind. Radio reads run inside
 * Busy with cableTimer stopped and header buttons shown, and after each one headerIntent is
 * checked, so a header choice made meanwhile ends the current step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using RadioCore;
using static RadioCore.Rt4d;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    // Запрашивает доступ у администратора: человек вводит позывной, команду и роту
    // в форме, а не переписывает их текстом для чата.
    async Task<string> RequestAccess()
    {
        // The boxes are created once, outside the loop, so text already typed is still there when
        // the form is shown again after an error.
        const int W = 320;
        var nameBox = new TextBox { Width = W, Watermark = "Позывной", FontSize = 18, MaxLength = 60, HorizontalAlignment = HorizontalAlignment.Center };
        var teamBox = new TextBox { Width = W, Watermark = "Команда", FontSize = 18, MaxLength = 60, HorizontalAlignment = HorizontalAlignment.Center };
        var unitBox = new TextBox { Width = W, Watermark = "Рота (если есть)", FontSize = 18, MaxLength = 60, HorizontalAlignment = HorizontalAlignment.Center };
        string err = null;
        // Each pass shows the form; a validation or server error is carried into the next pass
        // through err and shown under the text.
        while (true)
        {
            // Inputs puts these controls into the next dialog; the empty Inputs() after the answer
            // removes them again.
            Inputs(new Control[]
            {
                new TextBlock { Text = "Позывной:" }, nameBox,
                new TextBlock { Text = "Команда:" }, teamBox,
                new TextBlock { Text = "Рота:" }, unitBox,
            });
            // The dialog task is taken before awaiting so the focus handler can be attached first.
            var asked = Ask("Запрос доступа", "Администратор увидит позывной, команду и роту, выдаст код и Radio ID. Программа получит их сама." + (err != null ? "\n\n" + err : ""), new[] { "Отправить", "Назад" });
            nameBox.AttachedToVisualTree += (_, _) => nameBox.Focus();
            string answer = await asked;
            Inputs();
            // Null is returned both when the person goes back and after a successful send; no code
            // or Radio ID comes back from here.
            if (answer != "Отправить") return null;
            // Only callsign and team are required; the unit box may stay empty.
            if (string.IsNullOrWhiteSpace(nameBox.Text) || string.IsNullOrWhiteSpace(teamBox.Text)) { err = "Заполните позывной и команду."; continue; }

            string error = null;
            // The lambda reads these locals, so the request uses the values as they were when
            // «Отправить» was pressed.
            string callsign = nameBox.Text, team = teamBox.Text, unit = unitBox.Text;
            // ServerClient.RequestAccess returns null on success or an error text, which becomes
            // the message on the next form.
            await Busy("Отправляю запрос…", "Связываюсь с сервером.", (_, _) => error = RadioCore.ServerClient.RequestAccess(callsign, team, unit), false, false);
            if (error == null) return null;
            err = "Не отправлено: " + error;
        }
    }

    // Спрашивает код доступа и сверяет его со своим. Возвращает true, если код совпал.
    async Task<bool> ConfirmCode(string why, bool offerNoCode = false)
    {
        // Reset first, so a caller that gets false can tell «У меня нет кода» apart from cancel or
        // a mismatch.
        noCodeChosen = false;
        var box = new TextBox { Width = 280, Watermark = "ABCDE-FGHJK", FontSize = 18, MaxLength = 20, HorizontalAlignment = HorizontalAlignment.Center };
        string err = null;
        // Three attempts; after the third mismatch a final message is shown and false is returned.
        for (int tries = 0; tries < 3; tries++)
        {
            Inputs(box);
            // The third button appears only with offerNoCode; its label carries a leading tilde,
            // and the check below compares the answer without it.
            var asked = Ask("Введите код доступа", why + (err != null ? "\n\n" + err : ""),
                        offerNoCode ? new[] { "Продолжить", "Отмена", "~У меня нет кода" } : new[] { "Продолжить", "Отмена" });
            box.AttachedToVisualTree += (_, _) => box.Focus();
            // Enter completes the pending dialog as if «Продолжить» had been pressed.
            box.KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Enter) pending?.TrySetResult("Продолжить"); };
            string answer = await asked;
            Inputs();
            if (answer == "У меня нет кода") { noCodeChosen = true; return false; }
            if (answer != "Продолжить") return false;
            // Both the typed text and the stored ServerClient.Code go through Normalize, so only
            // their normalized forms have to match.
            if (ServerClient.Normalize(box.Text) == ServerClient.Normalize(ServerClient.Code)) return true;
            err = "Код не совпал с вашим – проверьте его (он виден на сайте после входа).";
            // The box is emptied before the next attempt, which shows the mismatch text.
            box.Text = "";
        }
        await Ask("Код не совпал", "Кодплаг не скачан. Уточните свой код у администратора или на сайте.", new[] { "Понятно" });
        return false;
    }

    // Кнопка в шапке решила, что именно делать дальше, – управление возвращается
    // сюда и запускает нужное действие.
    async Task<bool> HeaderIntent()
    {
        // headerIntent is cleared as soon as it is read, so the same header choice is never acted
        // on twice.
        var intent = headerIntent;
        headerIntent = null;
        HeaderButtons(false);
        // Any non-null intent returns true so the caller drops its current step; only «Массовая
        // запись» starts an action here.
        if (intent == null) return false;
        if (intent == "Массовая запись") await MassMode();
        return true;
    }

    /// <summary>
    /// One pass of the connection step: it handles a single detection or dialog answer and then
    /// returns.
    /// </summary>
    async Task RadioStep()
    {
        UpdateStatus();

        // «Следующая рация»: эта рация отключается, чтобы человек мог взять другую.
        cableBar.IsVisible = !IsTyt;
        // Runs only when waitNext is set and a port is selected; the flag is cleared first, so the
        // wait happens once.
        if (waitNext && SelectedPort != null)
        {
            waitNext = false;
            string port = SelectedPort;
            Rt4d.RadioState st = null;
            // Cable polling stays stopped while the worker uses the port and is started again
            // after Busy.
            cableTimer.Stop();
            HeaderButtons(true);
            headerIntent = null;
            // Any exception from the wait, including the cancellation that ends Busy, just leaves
            // st null.
            try
            {
                await Busy("Следующая рация", "Отключите эту рацию и подключите следующую – включите её обычно. Программа сама её прочитает.",
                    (ui, c) =>
                    {
                        ui.Status("Жду, пока отключат эту рацию…");
                        // Stays here while the old radio still answers Ping, checking every 800
                        // ms; a failed ping or cancellation ends this loop.
                        for (int disconnected = 0; disconnected < 1;)
                            if (!c() && Rt4d.Ping(port, 2)) Thread.Sleep(800);
                            else disconnected++;
                        // Inspect is then retried every 500 ms until a state arrives or the wait
                        // is cancelled; errors other than the «отменено» FlashException count as
                        // "no radio yet".
                        while (!c() && st == null)
                        {
                            ui.Status("Жду следующую рацию: кабель в рацию, включите её обычно…");
                            try { st = Rt4d.Inspect(port, 3, ui, c); }
                            catch (Exception ex) when (!(ex is FlashException fe && fe.Message == "отменено"))
                            { Thread.Sleep(500); }
                        }
                    });
            }
            catch (Exception) { }
            cableTimer.Start();
            // A header choice made during the wait takes priority over showing the radio.
            if (await HeaderIntent()) return;
            if (st != null)
            {
                // Only RT-4D is inspected in this wait, so the seen radio is titled as rt4d.
                radioWarning = null; radioSeen = AnalogRadio.TitleOf("rt4d"); UpdateStatus();
                await ShowRadio(st);
                return;
            }
        }

        // TYT подключается к компьютеру напрямую по USB, СОМ-кабель не нужен.
        if (!autoChecked && IsTyt)
        {
            // autoChecked keeps the automatic TYT probe and the cable check below to one run while
            // it stays set.
            autoChecked = true;
            // Detect runs on a worker thread; any USB state other than None goes straight to
            // TytFlow.
            if (await Task.Run(() => TytRadio.Detect())!=TytRadio.Usb.None) { await TytFlow(); return; }
        }

        if (!autoChecked && SelectedPort != null)
        {
            autoChecked = true;
            string port = SelectedPort;
            // With auto: true an RT-4D is inspected with a count of 4 instead of 15.
            var (found, autoFail) = await CheckRadio(port, auto: true);
            if (found || await HeaderIntent()) return;
            // A cancelled check ends the step without a warning.
            if (autoFail != null && autoFail.Contains("отменено")) return;
            // Otherwise the port answered but no radio did; the manual dialog follows with this
            // warning in the status.
            radioWarning = "Кабель распознан, рацию не увидел. Проверьте, что она включена."; UpdateStatus();
        }

        HeaderButtons(true);
        headerIntent = null;
        // The descriptor-failure hint is added only for TYT, when UsbFailed reports it.
        bool tytDenied = IsTyt && await Task.Run(() => TytRadio.UsbFailed());
        // RT-4D gets four buttons, including codeplug write and firmware update; every other model
        // gets only «Проверить рацию» and «Справка».
        var dialog = IsTyt
            ? Ask("Подключите " + KindTitle, "1. Вставьте USB-кабель программирования TYT в компьютер и в рацию.\n2. Включите рацию обычным способом.\n3. Программа сама увидит рацию и прочитает её. Или нажмите «Проверить рацию».\n\nTYT подключается напрямую по USB – выбирать кабель внизу окна не нужно. Другая рация – выберите её вверху окна." + (tytDenied ? "\n\n⚠ Windows видит USB-устройство, которое не смогло подключиться («Сбой запроса дескриптора устройства»). Это кабель или контакт, драйвер не поможет: выключите рацию, вставьте штекер до упора и включите; попробуйте другой порт USB, затем другой кабель." : ""), new[] { "Проверить рацию", "Справка" })
            : kind == "rt4d"
                ? Ask("Подключите рацию", "1. Вставьте кабель программирования в компьютер и в рацию (до упора).\n2. Включите рацию обычным способом, без кнопок.\n3. Нажмите «Проверить рацию» – программа посмотрит, какая в ней прошивка и кодплаг.\n\nКабель выбран внизу окна. Если там ошибка – исправьте её прежде всего. Другая рация – выберите её вверху окна.", new[] { "Проверить рацию", "Записать кодплаг", "Обновить прошивку", "Справка" })
                : Ask("Подключите " + KindTitle, "1. Вставьте кабель программирования в компьютер и в рацию (до упора).\n2. Включите рацию обычным способом.\n" +
                      (kind=="dm32" ? "3. Нажмите «Проверить рацию» – программа прочитает рацию и предложит записать кодплаг.\n\n"
                                    : "3. Нажмите «Проверить рацию» – программа прочитает рацию и предложит записать аналоговые каналы кодплага.\n\n")+
                      "Кабель выбран внизу окна. Другая рация – выберите её вверху окна.", new[] { "Проверить рацию", "Справка" });
        // WatchRadio runs only while the dialog is open and is cancelled and awaited before the
        // answer is handled, so no poll overlaps the work that follows.
        using var pollStop = new CancellationTokenSource();
        var poll = WatchRadio(pollStop.Token);
        string ans = await dialog;
        pollStop.Cancel();
        await poll;
        HeaderButtons(false);
        headerIntent = null;
        // Besides the buttons, the answer can be «сменили рацию», «Массовая запись» or a text
        // starting with «нашлась:», none of which are offered as buttons here.
        if (ans == "сменили рацию") return;
        if (ans.StartsWith("нашлась:"))
        {
            // The model kind follows the prefix, e.g. "нашлась:dm32" gives "dm32".
            string found = ans["нашлась:".Length..];
            if (await Ask("Подключена " + AnalogRadio.TitleOf(found) + ", а выбрана " + KindTitle, "Программа нашла на кабеле " + AnalogRadio.TitleOf(found) + ". Переключить программу на эту рацию?", new[] { "Переключить", "Назад" }) != "Переключить") return;
            SetKind(found);
            if (found.StartsWith("tyt")) { await TytFlow(); return; }
            // Models other than TYT continue as if «Проверить рацию» had been pressed.
            ans = "Проверить рацию";
        }
        if (ans == "Массовая запись")
        {
            // Without a COM port mass mode still runs if the person agrees to TYT only.
            if (SelectedPort == null && await Ask("Нет кабеля", "Программа не видит кабель раций (COM-порт). Без него массовая запись – только для TYT (они подключаются по USB напрямую).", new[] { "Только TYT", "Назад" }) != "Только TYT") return;
            await MassMode();
            return;
        }
        if (ans == "Справка")
        {
            if (await Ask("Справка", HelpText(), new[] { "Назад", "Как это работает" }) == "Как это работает")
            {
                // Trailing slashes are trimmed so exactly one slash precedes "kak"; a failure to
                // open the page is ignored.
                try { await TopLevel.GetTopLevel(this)!.Launcher.LaunchUriAsync(new Uri(Settings.ServerUrl.TrimEnd('/') + "/kak")); }
                catch { }
            }
            return;
        }
        // TYT needs no COM port, so it goes to its flow before the port check.
        if (IsTyt) { await TytFlow(); return; }

        if (SelectedPort == null)
        {
            // Any text shown in cableProblem is appended after a blank line.
            await Ask("Нет кабеля", "Программа не видит кабель. Вставьте его в компьютер и выберите внизу окна. " + (cableProblem.Text != "" ? "\n\n" + cableProblem.Text : ""), new[] { "Назад" });
            return;
        }

        if (ans == "Записать кодплаг")
        {
            // A null MasterCodeplugPath means there is no codeplug to write yet.
            if (MasterCodeplugPath() == null)
            {
                await Ask("Нет кодплага", "Кодплаг пока недоступен – о доступе сообщит администратор.", new[] { "Назад" });
                return;
            }
            Rt4d.RadioState cur = null;
            string port = SelectedPort;
            cableTimer.Stop();
            // A full Inspect (count 15) reads the radio's ID and name; on failure the timer is
            // restarted before the message.
            try { await Busy("Читаю рацию…", "Узнаю Radio ID и имя рации.", (ui, c) => cur = Rt4d.Inspect(port, 15, ui, c, false)); }
            catch (Exception e) { cableTimer.Start(); await Ask("Рация не отвечает", Explain(e) + "\n\nВключите рацию обычно и проверьте кабель.", new[] { "Назад" }); return; }
            cableTimer.Start();
            // A radio without NewLayout must get the firmware update before this codeplug.
            if (!cur.NewLayout)
            {
                await Ask("Сначала прошивка", "В рации старая прошивка – кодплаг этой версии на неё не ляжет. Нажмите «Обновить прошивку».", new[] { "Назад" });
                return;
            }
            await UpdateRadio(cur, force: false, writeCodeplug: true);
            return;
        }
        if (ans == "Обновить прошивку")
        {
            // The update starts from an empty RadioState with force: true; the codeplug is written
            // as well only when a master codeplug exists.
            await UpdateRadio(new Rt4d.RadioState(), force: true, MasterCodeplugPath() != null);
            return;
        }

        // «Проверить рацию», and a «нашлась:» answer after switching, end in this manual check.
        var (ok, fail) = await CheckRadio(SelectedPort, auto: false);
        if (ok || await HeaderIntent()) return;
        if (fail != null && fail.Contains("отменено")) return;

        radioWarning = "Кабель распознан, рацию не увидел. Проверьте, что она включена."; UpdateStatus();
        // RT-4D also offers the firmware update; «Повторить» and «Назад» both just end this pass.
        if (kind == "rt4d")
        {
            var again = await Ask("Рация не отвечает", $"{fail}\n\nПроверьте:\n• кабель вставлен в рацию до упора;\n• рация включена обычным способом;\n• выбран правильный кабель внизу окна.\n\nЕсли на рации совсем старая прошивка, она может не отвечать – тогда нажмите «Обновить прошивку».", new[] { "Повторить", "Обновить прошивку", "Назад" });
            if (again == "Обновить прошивку") await UpdateRadio(new Rt4d.RadioState(), force: true, MasterCodeplugPath() != null);
        }
        else
            await Ask(KindTitle+" не отвечает", $"{fail}\n\nПроверьте:\n• кабель вставлен в рацию до упора;\n• рация включена;\n• выбран правильный кабель внизу окна.\n\nВыключите и включите рацию и нажмите «Проверить рацию» ещё раз.", new[] { "Назад" });
    }

    // ---- выбор рации ---------------------------------------------------------------

    void SetKind(string k)
    {
        // The choice is saved under "radio" in Settings as well as in kind.
        kind = k; Settings.Set("radio", k);
        subtitle.Text = $"{KindTitle} · версия {ServerClient.AppVersionText}";
        // FindIndex gives -1 for a kind missing from Models, which leaves no selection; the index
        // is assigned only when it differs.
        var idx = Array.FindIndex(AnalogRadio.Models, m => m.Kind == k);
        if (radioBox.SelectedIndex != idx) radioBox.SelectedIndex = idx;
        // These updates are skipped while the status is not ready or the controls are still null.
        if (statusReady) UpdateStatus();
        // Kinds starting with "tyt" use USB, so the cable bar is hidden for them.
        if (cableBar != null) cableBar.IsVisible = !k.StartsWith("tyt");
        // Кнопка настроек есть только у UV-82.
        if (uv82SettingsButton != null)
        {
            uv82SettingsButton.IsVisible = k == "uv82";
            // Switching away from UV-82 also hides its open settings panel.
            if (k != "uv82" && uv82SettingsPanel != null) uv82SettingsPanel.IsVisible = false;
        }
    }

    // ---- рация ---------------------------------------------------------------------

    async Task<(bool ok, string fail)> CheckRadio(string port, bool auto)
    {
        // Returns (true, null) when a radio was read and its flow ran, a result carrying
        // «отменено» on cancel or header choice, else (false, error) once OtherModel finds
        // nothing.
        string fail = null;
        cableTimer.Stop();
        HeaderButtons(true);

        try
        {
            if (kind == "dm32")
            {
                (string fw, string date, Dictionary<byte, byte[]> blocks) r = default;
                // The DM-32 branch clears polledAnalog too; the analog branch reads its value
                // before clearing it.
                polledAnalog = false;
                try
                {
                    await Busy("Читаю Baofeng DM-32UV…", "Ищу блоки памяти и читаю их – около минуты.",
                        (ui, c) => r = Dm32.ReadRadio(port, ui, c));
                }
                catch (Exception ex) { fail = Explain(ex); }
                HeaderButtons(false);
                // A header choice made during the read aborts; the finally below still restarts
                // the timer and hides the buttons.
                if (headerIntent != null) return (false, "отменено");

                // blocks stays null when the read threw, since r keeps its default.
                if (r.blocks != null)
                {
                    cableTimer.Start();
                    await Dm32Flow(r.fw, r.date, r.blocks, port);
                    return (true, null);
                }
            }
            else if (kind == "rt4d")
            {
                Rt4d.RadioState st = null;
                try
                {
                    // auto shortens the Inspect count (4 instead of 15) and the wording of the
                    // wait.
                    await Busy("Проверяю рацию…", auto
                        ? "Кабель найден – смотрю, что в рации. Около 30 секунд."
                        : "Читаю прошивку и кодплаг – около 30 секунд.",
                        (ui, c) => st = Rt4d.Inspect(port, auto ? 4 : 15, ui, c));
                }
                catch (Exception ex) { fail = Explain(ex); }
                HeaderButtons(false);
                if (headerIntent != null) return (false, "отменено");

                if (st != null)
                {
                    cableTimer.Start();
                    radioWarning = null; radioSeen = KindTitle; UpdateStatus();
                    await ShowRadio(st);
                    return (true, null);
                }
            }
            else
            {
                var radio = Analog;
                byte[] img = null;
                // The flag's value is captured before clearing and passed to Read as its last
                // argument.
                bool after = polledAnalog;
                polledAnalog = false;
                try
                {
                    await Busy("Читаю " + radio.Model + "…", "Смотрю, какие каналы в рации.",
                        (ui, c) => img = radio.Read(port, ui, c, after));
                }
                catch (Exception ex) { fail = Explain(ex); }
                HeaderButtons(false);
                if (headerIntent != null) return (false, "отменено");

                if (img != null)
                {
                    cableTimer.Start();
                    radioWarning = null; radioSeen = radio.Model; UpdateStatus();
                    await AnalogFlow(radio, img, port);
                    return (true, null);
                }
            }
        }
        finally
        {
            // Runs on every return above as well, so the timer and header buttons are restored on
            // all paths.
            cableTimer.Start();
            HeaderButtons(false);
        }
        // fail ?? "отменено" gives the caller a cancel marker even when a header choice
        // interrupted without an error text.
        if (headerIntent != null || (fail != null && fail.Contains("отменено")))
            return (false, fail ?? "отменено");

        // Кабель ответил, но своя рация – нет: может, в нём сидит другая модель.
        return await OtherModel(port) ? (true, null) : (false, fail);
    }

    // Проверяет остальные рации кабеля, не найденные первой. Возвращает false, только
    // когда найти другую не удалось: тогда вызывающий выводит понятное «не отвечает».
    async Task<bool> OtherModel(string port)
    {
        // Сначала TYT: он подключается по USB, и проверка по кабелю его не покажет.
        if (!IsTyt && await Task.Run(()=>TytRadio.Detect())!=TytRadio.Usb.None)
        {
            // Declining still returns true, so the caller treats the case as handled and shows no
            // «не отвечает».
            if (await Ask("Подключена TYT, а выбрана " + KindTitle, "Программа видит на USB рацию TYT (MD-UV390 или MD-9600). Переключить программу на неё?", new[] { "Переключить", "Назад" }) != "Переключить") return true;
            SetKind("tyt");
            await TytFlow();
            return true;
        }

        // The worker lambda fills st, radio and img; they are read after Busy returns.
        Rt4d.RadioState st = null;
        AnalogRadio radio = null;
        byte[] img = null;
        cableTimer.Stop();
        HeaderButtons(true);
        try
        {
            // RT-4D is tried only when it is not the selected kind, since CheckRadio has just
            // inspected it; cancellation exceptions escape to the empty catch below.
            await Busy("Проверяю другие рации…", KindTitle+" не ответила – может, подключена другая модель.",
                (ui, c) =>
                {
                    // Сначала Radtel, затем аналоговые рации.
                    if (kind != "rt4d")
                        try { ui.Status("Пробую Radtel RT-4D…"); st = Rt4d.Inspect(port, 4, ui, c); }
                        catch (Exception) when (!c()) { /* другая модель – ниже */ }
                    // Analog detection runs only if no RT-4D state was found, and is given the
                    // selected kind.
                    if (st == null) (radio, img) = AnalogRadio.Detect(port, ui, c, kind);
                });
        }
        catch (Exception) { }
        finally { cableTimer.Start(); HeaderButtons(false); }
        // The DM-32 ping is a separate Busy, run only if nothing else was found, no header choice
        // is pending and DM-32 is not the selected model.
        if (headerIntent == null && st == null && radio == null && kind != "dm32")
        {
            bool dm = false;
            HeaderButtons(true);
            try { await Busy("Проверяю другие рации…", "Пробую Baofeng DM-32UV…", (ui, c) => dm = Dm32.Ping(port)); }
            catch (Exception) { }
            finally { HeaderButtons(false); }
            if (dm && headerIntent == null)
            {
                if (await Ask("Подключена Baofeng DM-32UV, а выбрана " + KindTitle, "Программа нашла на кабеле Baofeng DM-32UV. Переключить программу на неё?", new[] { "Переключить", "Назад" }) != "Переключить") return true;
                SetKind("dm32");
                // With kind now dm32, CheckRadio reads the radio; its result is ignored, and a
                // later OtherModel pass from there skips this ping.
                await CheckRadio(port, auto: false);
                return true;
            }
        }
        // False only when nothing was found or a header choice is pending, so the caller shows its
        // own «не отвечает».
        if (headerIntent != null || (st == null && radio == null)) return false;

        // An RT-4D state takes priority; otherwise the detected analog radio supplies the kind.
        string found = st != null ? "rt4d" : radio.Kind;
        var ans = await Ask("Подключена " + AnalogRadio.TitleOf(found) + ", а выбрана " + KindTitle, "Программа нашла на кабеле " + AnalogRadio.TitleOf(found) + ". Переключить программу на эту рацию?\n\nВыбор рации – вверху окна, программа его запомнит.", new[] { "Переключить", "Назад" });
        if (ans != "Переключить") return true;
        SetKind(found);
        radioWarning = null;
        radioSeen = AnalogRadio.TitleOf(found);
        UpdateStatus();
        // The switched model goes to the flow that matches the data already read, without reading
        // the radio again.
        if (st != null) await ShowRadio(st);
        else await AnalogFlow(radio, img, port);
        return true;
    }
}
