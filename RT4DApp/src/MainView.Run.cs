/*
 * Drives the app from launch to the radio loop and keeps the status panel current. Run cleans up
 * and imports bundled data, finds the firmware files, refreshes cables and status, and asks for
 * the radio model while WatchRadio polls in the background. It then runs ServerStep and loops over
 * RadioStep. ServerStep repeats the server check until access is granted, the user works offline,
 * or an exit is chosen, and then offers app and codeplug updates. UpdateStatus reads shared fields
 * such as server, offline, kind, the firmware paths, radioSeen, radioWarning and the selected
 * cable, so callers run it again after each step that changes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RadioCore;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Layout;

namespace RT4DApp
{
    public sealed partial class MainView : UserControl
    {
        /// <summary>
        /// Rebuilds the server line and the coloured status rows from the current fields. RT-4D and
        /// any kind that is not DM-32 or TYT also get the shared codeplug and cable rows at the
        /// end, while the DM-32 and TYT branches return early with their own rows.
        /// </summary>
        void UpdateStatus()
        {
            // Marks the status panel as filled at least once.
            statusReady = true;
            // Offline mode wins over any server state. "ok" shows the user, plus the Radio ID only
            // when it is positive. "pending" shows the waiting request, and any other state,
            // including a null server, shows the no-code text.
            serverText.Text = offline
                ? "Сервер недоступен – работаю с тем, что уже скачано." + (string.IsNullOrEmpty(server?.Error) ? "" : " (" + server.Error + ")")
                : server?.State == "ok"
                    ? "Сервер: подключено (" + server.User + ")" + (server.RadioId > 0 ? $", Radio ID {server.RadioId}." : ".")
                    : server?.State == "pending"
                        ? "Запрос доступа «" + server.User + "» ждёт администратора."
                        : "Сервер: без кода доступа.";

            // Rows are cleared first so that repeated calls never stack duplicate rows.
            statusRows.Children.Clear();

            // The RT-4D branch reports only the bundled firmware files, and then falls through to
            // the shared codeplug and cable rows below.
            if (kind == "rt4d")
            {
                StatusRow(mcuPath != null ? Green : Red,
                    mcuPath != null ? "Прошивка в программе: V" + bundledVersion
                                    : "Прошивки в комплекте нет – переустановите программу");
                if (dmrPath != null)
                {
                    // Takes the version and build number from the DMR file name. A name containing
                    // "V1.2_345" shows "V1.2 (345)", and a name without that pattern shows the
                    // bare file name.
                    var md = System.Text.RegularExpressions.Regex.Match(Path.GetFileName(dmrPath), @"V([\d.]+)_(\d+)");
                    StatusRow(Green, "DMR-модуль в программе: " +
                        (md.Success ? $"V{md.Groups[1].Value} ({md.Groups[2].Value})" : Path.GetFileNameWithoutExtension(dmrPath)));
                }
            }
            else if (kind == "dm32")
            {
                // Gray until the radio has been read and its firmware version is known.
                StatusRow(dm32Firmware == null ? Gray : Green,
                    dm32Firmware == null
                        ? "Прошивка DM-32UV: видна после чтения рации"
                        : "Прошивка DM-32UV: " + dm32Firmware + (string.IsNullOrEmpty(dm32Date) ? "" : " (дата сборки " + dm32Date + ")"));
                bool have = ServerClient.HaveFile("dm32");
                // Green when the codeplug file is already local. Yellow when the server advertises
                // a hash for it, so it can still be downloaded. Red otherwise.
                StatusRow(have ? Green : !string.IsNullOrEmpty(server?.Dm32Sha) ? Yellow : Red,
                    have ? "Кодплаг DM-32UV: «" + ServerClient.Dm32Name + "»"
                    : !string.IsNullOrEmpty(server?.Dm32Sha) ? "Кодплаг (файл с частотами и настройками) скачается, когда подключите рацию"
                                                           : "Кодплага для DM-32UV пока нет – доступ открывает администратор");
                // The cable rows are in priority order: a missing cable hides any warning, and a
                // warning hides the radio-seen row.
                if (SelectedPort == null)
                {
                    StatusRow(Red, "Кабель рации не найден – вставьте кабель программирования");
                }
                else if (radioWarning != null)
                {
                    StatusRow(Yellow, radioWarning);
                }
                else if (radioSeen != null)
                {
                    StatusRow(Green, "Рация на связи: " + radioSeen);
                }
                // Returning here keeps the shared codeplug rows below from ever showing for
                // DM-32UV.
                return;
            }
            else if (IsTyt)
            {
                // A firmware counts as custom only on non-MD9600 models that have a rebuild for
                // the read firmware. MD9600 turns green as soon as its firmware is known, and
                // other stock firmware turns yellow.
                bool custom = tytModel != "MD9600" && TytRadio.HasRebuild(tytFirmware);
                StatusRow(tytFirmware == null ? Gray : (custom || tytModel == "MD9600") ? Green : Yellow,
                    tytFirmware == null
                        ? "Прошивка: видна после чтения рации"
                        : "Прошивка: " + tytFirmware + (custom ? " (кастомная)" : ""));
                bool u9600 = kind == "tyt9600";
                // The MD9600 needs its own file, while the 390 line accepts either of two codeplug
                // variants.
                bool have = u9600
                    ? ServerClient.HaveFile("tyt9600")
                    : ServerClient.HaveFile("tyt390") || ServerClient.HaveFile("tyt390lat");
                // Uses the server hash that matches the model, so "offered" means the server can
                // deliver this model's codeplug.
                bool offered = !string.IsNullOrEmpty(u9600 ? server?.Tyt9600Sha : server?.Tyt390Sha);
                if (have)
                {
                    StatusRow(Green, "Кодплаг: «" + (ServerClient.Local?.Title ?? "игры") + "»");
                }
                else
                {
                    StatusRow(offered ? Yellow : Red,
                        offered ? "Кодплаг (файл с частотами и настройками) скачается, когда подключите рацию"
                            : "Кодплага для этой рации пока нет – его собирает администратор из таблицы игры");
                }
                // TYT radios show the radio-seen row without checking for a selected cable.
                if (radioSeen != null)
                {
                    StatusRow(Green, "Рация на связи: " + radioSeen);
                }
                return;
            }

            // From here the shared rows apply to RT-4D and to any kind not handled above.
            var local = ServerClient.Local;
            string master = MasterCodeplugPath();
            // Title and date are shown only when the master codeplug is the server-managed file.
            // The row turns yellow if the server offers a codeplug that ServerClient.IsCurrent
            // rejects.
            if (master != null && local != null && master == ServerClient.CodeplugFile)
            {
                StatusRow(server?.Codeplug != null && !ServerClient.IsCurrent(server.Codeplug) ? Yellow : Green,
                    "Кодплаг: «" + local.Title + "» от " + local.Date
                    + (server?.Codeplug != null && !ServerClient.IsCurrent(server.Codeplug)
                        ? " (есть новее: «" + server.Codeplug.Title + "»)" : ""));
            }
            else if (master != null)
            {
                // A file chosen through the "codeplug" setting shows only its name, because it
                // carries no server metadata.
                StatusRow(Yellow, "Кодплаг: локальный файл " + Path.GetFileName(master));
            }
            else if (!offline && (server?.State == "pending" || server?.CodeplugState == "none"))
            {
                // Reached only while online, either when the access request is pending or when the
                // server reports no codeplug for this code.
                StatusRow(Yellow, "Кодплаг пока недоступен – о доступе администратор сообщит отдельно");
            }
            else
            {
                StatusRow(Red, "Кодплага нет – его выдаёт сервер по коду доступа");
            }

            // Same cable priority as the DM-32 branch: a missing cable first, then a warning, then
            // the radio seen.
            if (SelectedPort == null && !IsTyt)
            {
                StatusRow(Red, "Кабель рации не найден – вставьте кабель программирования");
            }
            else if (radioWarning != null && SelectedPort != null)
            {
                StatusRow(Yellow, radioWarning);
            }
            else if (radioSeen != null)
            {
                if (SelectedPort != null || IsTyt)
                    StatusRow(Green, "Рация на связи: " + radioSeen);
            }
            // This row is independent of the codeplug row above. It flags a newer codeplug that
            // the server knows of but has not opened to this code.
            if (!offline && server?.CodeplugState == "old")
            {
                StatusRow(Yellow, "Есть новый кодплаг «" + server.CodeplugLatest + "» – доступ к нему откроет администратор");
            }
        }

        /// <summary>
        /// Rescans the cables and picks the selection in this order: the previously selected port
        /// if it is still present, then Cables.Best, then the first cable with a problem, so that
        /// its problem text can show.
        /// </summary>
        void RefreshCables()
        {
            var found = Cables.Discover();
            var keep = (cableBox.SelectedItem as Cable)?.Port;
            cableBox.ItemsSource = found;
            cableBox.SelectedItem = found.FirstOrDefault(c => c.Port != null && c.Port == keep)
                                    ?? Cables.Best(found)
                                    ?? found.FirstOrDefault(c => c.Problem != null);

            // The missing-cable hint is set when nothing was found, or when the ports found have
            // no best candidate and no reported problem. When other ports exist, the hint adds
            // that one can be picked by hand.
            if (found.Count == 0 || (Cables.Best(found) == null && !found.Any(c => c.Problem != null)))
            {
                cableProblem.Text = "Кабель рации не найден. Вставьте кабель программирования в компьютер."
                    + (found.Count > 0 ? " (Видны только другие порты – выберите вручную, если уверены.)" : "");
            }
            // When a cable is selected, ShowCableProblem replaces the text above with that cable's
            // own problem, or with an empty string.
            ShowCableProblem();

            string port = SelectedPort;
            // Status is rebuilt only when the port changes. Losing the port clears radioWarning
            // and radioSeen so that details of a radio on a removed cable are not shown.
            if (port != lastPort)
            {
                if (port == null) { radioWarning = null; radioSeen = null; }
                lastPort = port;
                UpdateStatus();
            }
        }

        /// <summary>
        /// When there is no list or no selection, the problem text is left unchanged and only the
        /// driver button is updated.
        /// </summary>
        void ShowCableProblem()
        {
            var found = cableBox.ItemsSource as List<Cable> ?? new List<Cable>();
            var bad = found.FirstOrDefault(c => c.Problem != null);
            var sel = cableBox.SelectedItem as Cable;
            if (found.Count == 0 || sel == null)
            {
                driverButton.IsVisible = OperatingSystem.IsWindows() && found.Any(c => c.NeedsDriver);
                return;
            }
            // Shows the selected cable's problem. If the selection has no port, it shows the first
            // problem from any cable. Otherwise the text is cleared.
            cableProblem.Text = sel?.Problem ?? ((sel == null || sel.Port == null) && bad != null ? bad.Problem : "");
            // The driver button appears only on Windows, and only when at least one discovered
            // cable needs a driver.
            driverButton.IsVisible = OperatingSystem.IsWindows() && found.Any(c => c.NeedsDriver);
        }

        /// <summary>
        /// Null when nothing is selected or when the selected entry has no port.
        /// </summary>
        string SelectedPort => (cableBox.SelectedItem as Cable)?.Port;

        /// <summary>Ставит драйвер для кабелей, которым он нужен, и заново ищет кабели.</summary>
        async Task InstallDriver()
        {
            var found = cableBox.ItemsSource as List<Cable> ?? new List<Cable>();
            // Builds one driver folder under AppPaths.DriversDir for each cable that needs a
            // driver.
            var dirs = found.Where(c => c.NeedsDriver)
                            .Select(c => Cables.DriverFolder(AppPaths.DriversDir, c)).ToList();
            // The button stays disabled while the install runs so that it cannot be started twice.
            driverButton.IsEnabled = false;
            cableProblem.Text = "Ставлю драйвер – подтвердите в окне Windows (кнопка «Да»)...";
            // The install runs off the UI thread with the current executable path. A failure
            // leaves its message in the problem text.
            var (ok, message) = await Task.Run(() => Cables.InstallDrivers(Environment.ProcessPath, dirs));
            driverButton.IsEnabled = true;
            cableProblem.Text = ok ? "Драйвер установлен. Выньте кабель и вставьте снова." : message;
            // After a 1500 ms pause the list is rescanned, which also refreshes the problem text
            // and the driver button.
            await Task.Delay(1500);
            RefreshCables();
        }

        /// <summary>
        /// Wraps Run. Task cancellation ends it silently, and any other exception is logged, shown
        /// to the user, and closes the window.
        /// </summary>
        async Task RunSafe()
        {
            try { await Run(); }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                // The log entry holds the exception type and message, plus up to three stack lines
                // that start with "at ", joined with " < ".
                Journal.Write(0, "", "непредвиденная ошибка", "ОШИБКА",
                    ex.GetType().Name + ": " + ex.Message + " @ "
                    + string.Join(" < ", (ex.StackTrace ?? "").Split('\n')
                        .Select(l => l.Trim()).Where(l => l.StartsWith("at ")).Take(3)));
                await Ask("Непредвиденная ошибка", ex.Message + "\n\nЗакройте программу и откройте снова.", new[] { "Закрыть" });
                Close();
            }
        }

        /// <summary>Весь путь пользователя от запуска до конца перепрошивки.</summary>
        async Task Run()
        {
            // Housekeeping comes first. The result of a previous self-update is taken and logged,
            // and a failed update only warns, so the program keeps running on the current version.
            ServerClient.Cleanup();
            var updateResult = ServerClient.TakeUpdateResult();
            if (updateResult != null)
            {
                var (ok, note) = updateResult.Value;
                Journal.Write(0, "", "обновление программы", ok ? "OK" : "ОШИБКА", note);
                if (!ok)
                    await Ask("Обновить не удалось", note
                        + "\n\nРаботаю на прежней версии. Если повторится – скачайте программу с сайта заново.",
                        new[] { "Продолжить" });
            }
            // Importing the bundle, migrating and fingerprinting all happen before the first
            // UpdateStatus, which reads ServerClient.Local.
            ServerClient.ImportBundle();
            ServerClient.MigrateCodeplug();
            ServerClient.RefreshLocalFingerprint(Rt4d.Fingerprint);

            // Each path is null when no matching file exists in the firmware folder.
            mcuPath = Find("RT4D_MCU*.bin");
            dmrPath = Find("FM100B*.bin");
            uniPath = Find("rt4d_unicode.bin");
            // Falls back to "?" when there is no MCU file or its name yields no version.
            bundledVersion = Rt4d.VersionFromFileName(mcuPath) ?? "?";

            RefreshCables();
            UpdateStatus();

            // Model titles plus two extra choices. The answer is matched below against the model
            // titles and the special answers.
            var models = AnalogRadio.Models.Select(m => m.Title)
                .Append("+Не знаю – определить")
                .Append("~Сменить код");
            plainButtons = true;

            // The token stops WatchRadio as soon as the user answers. Awaiting poll makes sure
            // polling has finished before the kind is set.
            using (var stop = new CancellationTokenSource())
            {
                Task poll = WatchRadio(stop.Token);
                var answer = await Ask("Какая у вас рация?",
                    "Выберите модель. Поменять можно и потом – вверху окна."
                    + " Если рация уже подключена и включена – программа определит её сама."
                    + (kindChosen ? "\n\nВ прошлый раз: " + KindTitle + "." : ""),
                    models.ToArray());
                stop.Cancel();
                await poll;

                // A code change needs a second confirmation. The forgotten code is asked for again
                // during ServerStep.
                if (answer == "Сменить код" && await Ask("Сменить код доступа?",
                        "Программа забудет текущий код"
                        + (ServerClient.Code != null ? " (" + ServerClient.Code + ")" : "")
                        + " и скачанный под ним кодплаг, затем спросит новый код. Так прошивают несколько раций с разными Radio ID: одна рация – один код.",
                        new[] { "Сменить", "Назад" }) == "Сменить")
                {
                    ServerClient.ForgetCode();
                    Journal.Write(0, "", "код доступа", "OK", "сменён пользователем");
                }

                var found = AnalogRadio.Models.FirstOrDefault(x => x.Title == answer);
                // A "нашлась:" answer carries a detected kind after its prefix, and "Проверить
                // рацию" keeps the current kind. Otherwise the model's Kind is used, then the
                // previous kind if one was chosen before, then "rt4d".
                string chosen = answer.StartsWith("нашлась:") ? answer.Substring("нашлась:".Length)
                    : answer == "Проверить рацию" ? kind : null;
                SetKind(chosen ?? found.Kind ?? (kindChosen ? kind : "rt4d"));
            }

            // Status is refreshed before and after ServerStep, because ServerStep changes server
            // and offline.
            UpdateStatus();
            // "exit" comes from a declined mandatory update or from a restart into the new
            // version.
            if (await ServerStep() == "exit") { Close(); return; }
            UpdateStatus();

            // The cable timer starts only once the server step is done. The loop never ends
            // normally, so Run finishes only when RadioStep throws.
            cableTimer.Start();
            while (true)
                await RadioStep();
        }

        /// <summary>
        /// Returns null when the folder is missing or nothing matches. With several matches, the
        /// name that sorts last wins.
        /// </summary>
        static string Find(string pattern)
        {
            string dir = AppPaths.FirmwareDir;
            return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern).OrderBy(x => x).LastOrDefault() : null;
        }

        /// <summary>
        /// The server-managed codeplug is read through ServerClient.ReadCodeplug, and any other
        /// file is read as raw bytes.
        /// </summary>
        static byte[] ReadMaster(string master)
        {
            if (master == ServerClient.CodeplugFile)
                return ServerClient.ReadCodeplug();
            return File.ReadAllBytes(master);
        }

        /// <summary>
        /// The "codeplug" setting is checked first, with relative paths resolved against
        /// AppPaths.DataDir. Next comes the server codeplug file, and null is returned when neither
        /// exists.
        /// </summary>
        static string MasterCodeplugPath()
        {
            string saved = RadioCore.Settings.Get("codeplug", null);
            if (saved != null)
            {
                string full = Path.IsPathRooted(saved) ? saved : Path.Combine(AppPaths.DataDir, saved);
                if (File.Exists(full))
                    return full;
            }
            return File.Exists(ServerClient.CodeplugFile) ? ServerClient.CodeplugFile : null;
        }

        /// <summary>
        /// Returns "ok" to go on or "exit" to close. Each pass re-checks the server, and each state
        /// branch either breaks out with access granted, returns, or loops to check again. Update
        /// offers run only after a break.
        /// </summary>
        async Task<string> ServerStep()
        {
            string note = null;
            while (true)
            {
                await Busy("Проверяю обновления…", "Связываюсь с сервером.",
                    (_, _) => server = ServerClient.Check(), false, false);

                string state = server.State;
                if (state == "ok")
                {
                    offline = false;
                    // Runs only once access is confirmed, before the update and codeplug offers
                    // below.
                    ServerClient.EnsureCodeplugReadable();
                    break;
                }

                // All four states lead to the code prompt, with a title and text that fit the
                // state.
                if (state == "nocode" || state == "unknown" || state == "revoked" || state == "limit")
                {
                    string title = state == "revoked" ? "Код доступа отозван"
                        : state == "limit" ? "Допуски входа по коду кончились"
                        : state == "unknown" ? "Код не подошёл"
                        : "Нужен код доступа";
                    string text = state == "revoked"
                        ? "Ваш код больше не действует, скачанный кодплаг удалён. Получите новый код у администратора."
                        : state == "limit"
                            ? "По этому коду больше нельзя войти на новом компьютере. Попросите администратора добавить допуск входа и введите код снова."
                            : "Введите личный код доступа (вида ABCDE-FGHJK). Его выдаёт администратор. Код вводится один раз.";
                    var box = new TextBox
                    {
                        Watermark = "ABCDE-FGHJK",
                        FontSize = 18,
                        MaxLength = 20,
                        Width = 280,
                        HorizontalAlignment = HorizontalAlignment.Left
                    };
                    Inputs(new Control[] { box });
                    // Ask is started without await so that the handlers below attach while the
                    // dialog is open. Enter completes the pending answer just like the
                    // "Продолжить" button.
                    var asked = Ask(title, text
                        + "\n\nНет кода – нажмите «Запросить доступ»: укажете позывной и команду, администратор выдаст код и Radio ID."
                        + (note != null ? "\n\n" + note : ""),
                        new[] { "Продолжить", "Запросить доступ", "Без сервера" });
                    box.AttachedToVisualTree += (_, _) => box.Focus();
                    box.KeyDown += (_, e) =>
                    {
                        if (e.Key == Key.Enter)
                            pending?.TrySetResult("Продолжить");
                    };
                    string answer = await asked;
                    // Clears the extra input controls before the answer is handled.
                    Inputs(Array.Empty<Control>());
                    // Working without the server returns at once and skips the update and codeplug
                    // offers.
                    if (answer == "Без сервера")
                    {
                        offline = true;
                        return "ok";
                    }
                    if (answer == "Запросить доступ")
                    {
                        // The note returned by RequestAccess is shown in the next prompt.
                        note = await RequestAccess();
                        continue;
                    }

                    // Input counts as a code when its normalized length is 10 or 12 and every
                    // character is ASCII or from the listed Cyrillic set. Other input of 3 or more
                    // characters is looked up with ResolveName. For example, "AB" skips the
                    // lookup, normalizes shorter than 8, and gets "Код не подошёл."
                    string typedCode = (box.Text ?? "").Trim();
                    int length = ServerClient.Normalize(typedCode).Length;
                    bool looksLikeCode = length == 10 || length == 12;
                    if (!looksLikeCode || !typedCode.All(ch => ch < 128 || "АВСЕНКМРТХУЗавсенкмртхуз".IndexOf(ch) >= 0))
                    {
                        string resolved = typedCode.Length >= 3
                            ? await Task.Run(() => ServerClient.ResolveName(typedCode))
                            : null;
                        if (resolved != null)
                        {
                            typedCode = resolved;
                        }
                        else if (ServerClient.Normalize(typedCode).Length < 8)
                        {
                            note = "Код не подошёл.";
                            continue;
                        }
                    }
                    // The flags record that the code was entered by hand. CodeTypedThisRun later
                    // skips the code confirmation before a codeplug download. The loop then checks
                    // the new code with the server.
                    ServerClient.Code = typedCode;
                    ServerClient.CodeJustTyped = true;
                    ServerClient.CodeTypedThisRun = true;
                    note = null;
                    continue;
                }

                if (state == "pending")
                {
                    offline = false;
                    UpdateStatus();
                    string choice = await Ask("Запрос доступа ждёт администратора",
                        "Запрос от «" + server.User + "» отправлен. Когда администратор его одобрит, программа сама получит код и Radio ID при следующем запуске (или нажмите «Проверить снова»).\n\nКодплаг пока недоступен – о доступе к нему администратор сообщит отдельно. Прошивку рации обновлять уже можно.",
                        new[] { "Продолжить", "Проверить снова", "Ввести код" });
                    if (choice == "Проверить снова")
                        continue;
                    if (choice == "Ввести код")
                    {
                        // The request token is cleared before the recheck, so the next check runs
                        // without it.
                        ServerClient.RequestToken = null;
                        continue;
                    }
                    offline = false;
                    UpdateStatus();
                    return "ok";
                }

                if (state == "rejected")
                {
                    await Ask("Запрос доступа отклонён",
                        "Администратор отклонил запрос «" + server.User + "». Уточните у него и запросите снова или введите код.",
                        new[] { "Понятно" });
                    // After a rejection the loop checks again, and the server's answer decides the
                    // next prompt.
                    continue;
                }

                if (state == "ratelimit")
                {
                    await Ask("Слишком много неверных попыток",
                        "Сервер временно не принимает коды с этого компьютера. Подождите час. Пока можно работать со скачанным.",
                        new[] { "Продолжить" });
                    // A rate limit switches to offline and continues without prompting for a code.
                    offline = true;
                    return "ok";
                }

                // Any other state, such as a failed connection, goes offline silently when a
                // master codeplug exists. Otherwise "Повторить" loops and any other answer goes
                // offline.
                if (MasterCodeplugPath() != null
                    || await Ask("Нет связи с сервером",
                        "Кодплаг ещё не скачан, а сервер не отвечает"
                        + (string.IsNullOrEmpty(server.Error) ? "." : " (" + server.Error + ").")
                        + "\n\nПроверьте интернет и нажмите «Повторить». Без кодплага можно только обновить прошивку RT-4D.",
                        new[] { "Повторить", "Без кодплага" }) != "Повторить")
                {
                    offline = true;
                    return "ok";
                }
            }

            UpdateStatus();
            // A failed signature check only warns the user and does not stop the flow.
            if (server.AppUpdateBad)
            {
                await Ask("Обновление не прошло проверку",
                    "Пакет программы на сервере не прошёл проверку подписи – обновление пропущено. Сообщите администратору.",
                    new[] { "Продолжить" });
            }

            if (server.App != null)
            {
                AppUpdate update = server.App;
                // The toast is shown at most once, alongside the dialog.
                ShowUpdateNotification(update);
                string choice = await Ask("Доступна новая версия программы " + update.Version.ToString(3),
                    update.Notes
                    + "\n\nВместе с программой обновятся прошивки и инструкция.\nПорядок прошивки мог измениться – после обновления следуйте подсказкам на экране.\n\nСейчас у вас версия "
                    + ServerClient.AppVersionText + ".",
                    new[] { "Обновить", update.Mandatory ? "Выйти" : "Позже" });
                if (choice == "Выйти")
                    return "exit";
                if (choice == "Обновить")
                {
                    string path = null;
                    // Retries until a file path exists. Cancelling exits on a mandatory update and
                    // otherwise drops the update, while an error offers a retry.
                    while (path == null)
                    {
                        try
                        {
                            await Busy("Скачиваю обновление…",
                                "При обрыве связи попробую продолжить скачивание. Можно отменить и остаться на текущей версии.",
                                (ui, cancel) =>
                                {
                                    string file = ServerClient.DownloadUpdate(update, ui, cancel);
                                    // The cancel flag is checked after DownloadUpdate returns, so
                                    // path stays null for a cancelled download and Restart is
                                    // never reached.
                                    if (cancel())
                                        throw new OperationCanceledException("Скачивание отменено");
                                    path = file;
                                }, true, false);
                        }
                        catch (OperationCanceledException)
                        {
                            if (update.Mandatory)
                                return "exit";
                            break;
                        }
                        catch (Exception ex)
                        {
                            if (await Ask("Обновить не удалось", ex.Message + "\n\nТекущая версия сохранена.",
                                    new[] { "Повторить", update.Mandatory ? "Выйти" : "Продолжить" }) != "Повторить")
                            {
                                if (update.Mandatory)
                                    return "exit";
                                break;
                            }
                        }
                    }
                    if (path != null)
                    {
                        try
                        {
                            // A successful restart hands over to the new version, so this instance
                            // reports "exit".
                            ServerClient.Restart(path);
                            return "exit";
                        }
                        catch (Exception ex)
                        {
                            await Ask("Обновить не удалось",
                                "Не запустилась новая версия: " + ex.Message + "\n\nРаботаю на текущей версии.",
                                new[] { update.Mandatory ? "Выйти" : "Продолжить" });
                            // If the new version does not start, a mandatory update still exits,
                            // and an optional one continues on the current version.
                            if (update.Mandatory)
                                return "exit";
                        }
                    }
                }
            }

            var cp = server.Codeplug;
            // A codeplug is offered only when the server's copy is not current. A format this
            // version cannot read is announced but not downloaded.
            if (cp != null && !ServerClient.IsCurrent(cp))
            {
                if (!ServerClient.FormatSupported(cp))
                {
                    await Ask("Кодплаг «" + cp.Title + "» требует новую версию программы",
                        "Обновите программу, когда администратор её выпустит. Пока используется старый кодплаг.",
                        new[] { "Понятно" });
                }
                else
                {
                    var local = ServerClient.Local;
                    string ans = await Ask("Доступен кодплаг «" + cp.Title + "»",
                        (local != null ? $"Сейчас в программе: «{local.Title}» от {local.Date}.\n" : "Кодплага в программе ещё нет.\n")
                        + "Новый от " + cp.Date + (string.IsNullOrEmpty(cp.Notes) ? "." : ": " + cp.Notes + ".")
                        + "\n\nЕго нужно скачать?",
                        new[] { "Скачать", "Не сейчас" });
                    // If the code was not typed in this run, it must be confirmed before the
                    // download. A failed confirmation turns the answer into "Не сейчас".
                    if (ans == "Скачать" && !ServerClient.CodeTypedThisRun && ServerClient.Code != null
                        && !await ConfirmCode("Чтобы скачать кодплаг «" + cp.Title + "», введите ваш код доступа.", false))
                        ans = "Не сейчас";
                    if (ans == "Скачать")
                    {
                        try
                        {
                            // The download is given Rt4d.LooksLikeCodeplug and Rt4d.Fingerprint
                            // for the downloaded data.
                            await Busy("Скачиваю кодплаг…", "«" + cp.Title + "»",
                                (_, _) => ServerClient.DownloadCodeplug(cp, Rt4d.LooksLikeCodeplug, Rt4d.Fingerprint),
                                false, false);
                        }
                        catch (Exception ex)
                        {
                            // With no local codeplug, the user can retry, which restarts the whole
                            // ServerStep, including the server check and the update offers. With a
                            // local codeplug, the error is only reported.
                            if (ServerClient.Local == null
                                && await Ask("Не удалось скачать кодплаг", ex.Message + "\n\nПроверьте интернет.",
                                    new[] { "Повторить", "Без кодплага" }) == "Повторить")
                                return await ServerStep();
                            if (ServerClient.Local != null)
                                await Ask("Не удалось скачать кодплаг", ex.Message, new[] { "Продолжить" });
                        }
                    }
                }
            }
            return "ok";
        }

        /// <summary>
        /// The flag is set before the top-level check, so the toast is attempted once per view even
        /// when no top level is found.
        /// </summary>
        void ShowUpdateNotification(AppUpdate update)
        {
            if (updateNotificationShown)
                return;
            updateNotificationShown = true;
            TopLevel top = TopLevel.GetTopLevel(this);
            if (top == null)
                return;
            new WindowNotificationManager(top)
            {
                Position = NotificationPosition.TopRight,
                MaxItems = 3
            }.Show(new Notification(
                "Доступна RT4D Flasher " + update.Version.ToString(3),
                string.IsNullOrWhiteSpace(update.Notes)
                    ? "Откройте программу, чтобы установить обновление."
                    : update.Notes));
        }
    }
}
