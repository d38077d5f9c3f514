/*
 * Runs the guided read-and-write sessions for the radios handled by TytRadio and RadioCore.Dm32,
 * driving the user through a chain of Ask dialogs. TytFlow reads the radio's memory image, backs
 * it up, and may flash firmware and read again. It then fetches the codeplug and keys from the
 * server when the server hash differs from the local copy, builds the target image with TytDfu,
 * writes and verifies it, and logs the outcome in Journal. TytNoCode, TytFactory, TytFlashFirmware
 * and TytRescueFirmware are branches reached from that flow. Dm32Flow does the same for block
 * dictionaries and writes only the blocks that differ. The status fields are set before
 * UpdateStatus, and cableTimer is paused around the main read, write and flash steps and restarted
 * in finally.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView
{
    /// <summary>
    /// Every exit is an early return. When a step fails or the user declines, the session ends
    /// after one explanatory dialog, and the next attempt starts again from detection.
    /// </summary>
    async Task TytFlow()
    {
        // Detect runs on a worker thread. Only the NoDriver result is handled here; any other
        // result goes on to the read below.
        if (await Task.Run(TytRadio.Detect) == TytRadio.Usb.NoDriver)
        {
            if (await Ask("Нужен драйвер для TYT", "Рация TYT подключена, но в Windows нет её драйвера (драйвер ST для режима программирования). Программа поставит его из своего комплекта – подтвердите в окне Windows (кнопка «Да»).",
                    "Поставить драйвер", "Назад") != "Поставить драйвер") return;
            // The installer gets the process path and the first directory under DriversDir whose
            // name starts with "sttube".
            var (ok, msg) = await Task.Run(() => Cables.InstallDrivers(System.Environment.ProcessPath, new[] { Directory.GetDirectories(AppPaths.DriversDir, "sttube*").FirstOrDefault() }));
            await Ask(ok ? "Драйвер установлен" : "Драйвер не установлен", ok ? "Выньте кабель TYT из компьютера и вставьте снова – программа прочитает рацию." : msg, "Продолжить");
            // The session ends after the driver step whether or not installation succeeded,
            // because the dialog asks the user to replug the cable before the radio is read.
            return;
        }

        string model = null;
        string ver = null;
        byte[] img = null;
        string fail = null;
        cableTimer.Stop();
        try
        {
            // The lambda assigns the tuple to the captured locals, so img stays null when Read
            // throws. In that case fail holds the Explain text instead.
            await Busy("Читаю рацию TYT…", "Читаю память дважды и сверяю – около минуты.", (ui, c) => (model, ver, img) = TytRadio.Read(ui, c), true, true);
        }
        catch (System.Exception e) { fail = Explain(e); }
        finally { cableTimer.Start(); }

        // A pending header action, or a failure whose text marks a cancellation, hands control to
        // HeaderIntent instead of showing the no-answer dialog.
        if (headerIntent != null || (fail != null && fail.Contains("отменено")))
        {
            await HeaderIntent();
            return;
        }
        // The comparison with r below expects Ask to return the caption without its leading tilde.
        if (img == null)
        {
            radioSeen = null;
            UpdateStatus();
            var r = await Ask("Рация TYT не отвечает", fail + "\n\nПроверьте, что рация включена и USB-кабель вставлен до упора. Закройте заводскую программу TYT, если она открыта.", "Назад", "~Рация в режиме DFU – залить прошивку заново");
            if (r.StartsWith("Рация в режиме DFU")) await TytRescueFirmware();
            return;
        }
        // The MD9600 model switches the app kind to "tyt9600", and every other model uses "tyt".
        // SetKind is called only when the kind actually changes.
        var wantKind = model == "MD9600" ? "tyt9600" : "tyt";
        if (kind != wantKind) SetKind(wantKind);
        radioWarning = null;
        radioSeen = TytRadio.Title(model);
        tytFirmware = ver;
        tytModel = model;
        UpdateStatus();

        // The image is backed up straight after a successful read, before any flash or write.
        // Later dialogs refer to this copy.
        TytRadio.Backup(model, img);

        var afterFw = false;
        // Firmware is offered only for models other than MD9600, when HasRebuild(ver) is false and
        // FirmwareFile finds a file for ver. The dialog builds the target name from the first
        // character of ver, so a version starting with "D" shows D219.074.
        var fwFile = model != "MD9600" && !TytRadio.HasRebuild(ver) ? TytRadio.FirmwareFile(ver) : null;
        if (fwFile != null)
        {
            if (await Ask(TytRadio.Title(model) + ": обновить прошивку",
                    $"В рации прошивка {ver}.\n\nПрограмма поставит кастомную прошивку {ver[0]}219.074 ({TytRadio.VariantText(ver[0])}). " +
                    "Она на русском, для раций 10 Вт.\n\nПосле неё программа сразу запишет кодплаг и ключи. После смены прошивки это обязательно.\n\n" +
                    "Копия кодплага, калибровка и номер прежней прошивки уже сохранены в папке «бэкапы».",
                    "Обновить прошивку", "Не сейчас") == "Обновить прошивку")
            {
                // A false result means the user backed out or the flash failed. TytFlashFirmware
                // has already shown its own message.
                if (!await TytFlashFirmware(fwFile, ver)) return;
                await Ask("Прошивка обновлена", "1. Выключите рацию.\n2. Включите её обычным способом. Кабель не вынимайте.\n3. Нажмите «Дальше». Программа запишет кодплаг и ключи.", "Дальше");
                // Clearing img makes a failed re-read show up in the null check below, so the
                // pre-flash image is not reused.
                img = null;
                try
                {
                    await Busy("Читаю рацию TYT…", "После смены прошивки.", (ui, c) => (model, ver, img) = TytRadio.Read(ui, c, 30000), true, true);
                }
                catch (System.Exception e) { fail = Explain(e); }
                if (img == null)
                {
                    await Ask("Рация TYT не отвечает", fail + "\n\nВключите рацию обычным способом и нажмите «Проверить рацию».", "Назад");
                    return;
                }
                tytFirmware = ver;
                UpdateStatus();
                // afterFw makes the later comparison report a difference, so the codeplug write is
                // offered even if the new image matches.
                afterFw = true;
            }
        }

        // The download happens only when the server hash is non-empty, differs from the local
        // file's hash, and the app is online. Otherwise the local rdt is used, which may be null.
        var tytKind = TytRadio.KindOf(model, ver);
        var sha = TytRadio.ShaOf(tytKind, server);
        var (rdt, fileSha) = ServerClient.LocalFile(tytKind);
        if (!string.IsNullOrEmpty(sha) && sha != fileSha && !offline)
        {
            // The code is asked for only when one is stored but was not typed during this run. If
            // the user declines, noCodeChosen decides whether the base codeplug path is offered.
            if (!ServerClient.CodeTypedThisRun && ServerClient.Code != null &&
                !await ConfirmCode("Чтобы скачать кодплаг для " + TytRadio.Title(model) + ", введите ваш код доступа."))
            {
                if (noCodeChosen) await TytNoCode(model, ver, img);
                return;
            }

            try
            {
                // A successful download replaces the local rdt. On failure the flow ends rather
                // than falling back to the older local file.
                await Busy("Скачиваю кодплаг TYT…", TytRadio.Title(model), (_, _) => rdt = ServerClient.DownloadFile(tytKind, sha));
            }
            catch (System.Exception e)
            {
                await Ask("Не удалось скачать кодплаг", e.Message, "Назад");
                return;
            }
            UpdateStatus();
        }
        // The comparison below expects Ask to return the caption without its leading tilde.
        if (rdt == null)
        {
            var r = await Ask(TytRadio.Title(model), $"Рация прочитана (прошивка {ver}), но кодплага для неё в программе пока нет – о доступе сообщит администратор.\n\nКопия памяти рации сохранена в папке «бэкапы».",
                "Назад", "~У меня нет кода");
            if (r == "У меня нет кода") await TytNoCode(model, ver, img);
            return;
        }

        var title = ServerClient.Local?.Title ?? "кодплаг игры";

        byte[] keys = null;
        if (model != "MD9600")
        {
            // Keys apply only to non-MD9600 models. A failed key download is not fatal: keysData keeps
            // the local copy, which may be null, and the codeplug is then written without keys.
            var (keysData, keysSha) = ServerClient.LocalFile("tytkeys");
            if (!string.IsNullOrEmpty(server?.TytKeysSha) && server.TytKeysSha != keysSha && !offline)
            {
                try
                {
                    await Busy("Скачиваю ключи шифрования TYT…", TytRadio.Title(model), (_, _) => keysData = ServerClient.DownloadFile("tytkeys", server.TytKeysSha));
                }
                catch (System.Exception e) { await Ask("Ключи шифрования не скачались", e.Message + "\n\nКодплаг запишу без ключей.", "Продолжить"); }
            }
            keys = keysData;
        }

        // With a null server the lifted comparison is false, so the id stored in the read image is
        // used. The same holds for the name on the next line.
        var id = server?.RadioId > 0 ? server.RadioId : TytDfu.RadioId(img);
        var name = !string.IsNullOrEmpty(server?.RadioName) ? server.RadioName : TytDfu.RadioName(img);
        // An id outside 1..16777214 triggers the prompt, but a typed value is accepted only in
        // 1..16776415; "Назад" in the prompt ends this flow.
        if (id <= 0 || id >= 16777215)
        {
            id = await AskRadioId();
            if (id == 0) return;
        }

        // The target image starts from the read image merged with the codeplug file, then gets the
        // chosen id and name. For firmware where HasRebuild is true it also gets the server
        // profile, or 0.
        var want = TytDfu.Apply(img, rdt);
        TytDfu.SetRadioId(want, id);
        TytDfu.SetRadioName(want, name ?? "");
        var rebuild = TytRadio.HasRebuild(ver);
        if (rebuild) TytDfu.ApplyProfile(want, server?.TytProfile ?? 0);
        // same is true only when Diff finds no difference and no firmware was flashed in this
        // session.
        var same = TytDfu.Diff(want, img) == null && !afterFw;
        var summary = $"Модель: {TytRadio.Title(model)}, прошивка {ver}.\nRadio ID {id}" + (string.IsNullOrEmpty(name) ? "" : ", имя «" + name + "»") + ".";
        // When nothing differs, the buttons become Готово, Записать всё равно and Назад, plus
        // Записать ключи if keys are available. Models other than MD9600 also get the custom boot
        // picture and factory codeplug options.
        var confirm = await Ask(same ? (TytRadio.Title(model) + ": кодплаг «" + title + "» уже в рации") : (TytRadio.Title(model) + ": записать кодплаг «" + title + "»"),
            summary + (same ? "\n\nВ рации уже этот кодплаг – записывать не нужно." :
            "\n\nБудут записаны каналы, контакты, зоны" + (keys != null ? ", ключи шифрования" : "") + " и настройки кодплага игры. Копия прежней памяти – в папке «бэкапы». Запись около двух минут, потом проверка."),
            (same ? (keys != null ? new[] { "Готово", "Записать всё равно", "Назад", "~Записать ключи" } : new[] { "Готово", "Записать всё равно", "Назад" }) : new[] { "Записать", "Назад" })
                .Concat(model != "MD9600" ? new[] { "~Своя картинка при загрузке", "~Заводской кодплаг (восстановление)" } : new string[0]).ToArray());
        // Every other answer leads to a write. Записать and Записать всё равно do a full write,
        // and Записать ключи writes the keys alone.
        if (confirm == "Готово" || confirm == "Назад") return;
        if (confirm == "Своя картинка при загрузке") { await CustomPhoto(model); return; }
        if (confirm.StartsWith("Заводской кодплаг")) { await TytFactory(model, img, id, name); return; }
        var keysOnly = confirm == "Записать ключи";

        var t0 = System.DateTime.Now;
        fail = null;
        cableTimer.Stop();
        try
        {
            // The order is image write and verify, then keys, then the language. Keys are written
            // whenever they exist, so a full write includes them too. The language is set only
            // after a full write on rebuild firmware.
            await Busy("Записываю " + TytRadio.Title(model) + "…", "Не отключайте рацию и не выключайте её – она сама перезагрузится в конце.", (ui, c) =>
            {
                if (!keysOnly) TytRadio.WriteAndVerify(model, want, ui);
                if (keys != null) TytRadio.WriteKeys(model, keys, ui);
                if (rebuild && !keysOnly) TytRadio.SetLanguage(model, 1, ui, rebuild);
            });
        }
        catch (System.Exception e) { fail = Explain(e); }
        finally { cableTimer.Start(); }
        var secs = (int)(System.DateTime.Now - t0).TotalSeconds;
        // A journal entry is made for both outcomes. The detail is the error text on failure, and
        // the elapsed seconds and what was written on success.
        Journal.Write(id, name ?? "", keysOnly ? "TYT: ключи" : "TYT: кодплаг",
            fail == null ? "OK" : "ОШИБКА",
            fail ?? $"{secs} с; {TytRadio.Title(model)}; " + (keysOnly ? "ключи шифрования" : "кодплаг «" + title + "»" + (keys != null ? " + ключи" : "")));
        if (fail != null)
        {
            await Ask("Не получилось записать", fail + "\n\nВыключите и включите рацию и нажмите «Проверить рацию» снова. Копия прежней памяти рации – в папке «бэкапы».", "Назад");
            return;
        }

        // Only full writes on models other than MD9600 without rebuild firmware get the screen
        // check. The rebuild path has already set the language during the write.
        if (!keysOnly && !rebuild && model != "MD9600" &&
            await Ask("Посмотрите на экран рации", "Меню и названия каналов читаются? Не на китайском и без знаков вопроса?", "Да, читаются", "Нет") == "Нет")
        {
            // Language 1 is used when HasRussian(ver) is true, and 0 otherwise.
            var lang = (byte)(TytRadio.HasRussian(ver) ? 1 : 0);
            try
            {
                await Busy("Меняю язык меню…", TytRadio.Title(model), (ui, c) => TytRadio.SetLanguage(model, lang, ui, false));
            }
            catch (System.Exception e) { await Ask("Язык не поменялся", Explain(e), "Назад"); return; }
        }

        // The unplug banner stays visible for the final dialog and is cleared right after it.
        Inputs(CanUnplug());

        var fin = await Ask("Готово", keysOnly
            ? $"{TytRadio.Title(model)}: ключи шифрования записаны за {secs} с, рация перезапущена."
            : $"{TytRadio.Title(model)}: Radio ID {id}, кодплаг «{title}» записан за {secs} с – проверено." + (keys != null ? " Ключи шифрования записаны." : ""),
            "Готово", "Следующая рация");
        Inputs();
        // Следующая рация keeps the window open for another radio, while Готово closes it.
        if (fin == "Готово") Close();
    }

    /// <summary>
    /// Loads an embedded assembly resource with the given name into a bitmap for the dialog's input
    /// area.
    /// </summary>
    static Image Picture(string name) => new()
    {
        Source = new Bitmap(typeof(MainView).Assembly.GetManifestResourceStream(name)),
        MaxWidth = 560,
        HorizontalAlignment = HorizontalAlignment.Left
    };

    /// <summary>
    /// Writes a bundled base codeplug when the user has no access code. The radio keeps the id and
    /// name it already holds.
    /// </summary>
    async Task TytNoCode(string model, string ver, byte[] img)
    {
        var file = System.IO.Path.Combine(AppPaths.FirmwareDir, "tyt", "MD-UV390-базовый-кодплаг.rdt");
        // MD9600 radios, or a missing bundled file, only get the instructions on how to request
        // access.
        if (model == "MD9600" || !File.Exists(file))
        {
            await Ask("Нужен код доступа", "Кодплаг ЧВ выдаётся по коду. Нажмите «Запросить доступ» на экране кода или на сайте radio.draneno.example.", "Понятно");
            return;
        }
        var r = await Ask("Нет кода доступа",
            "Программа запишет базовый кодплаг: один аналоговый канал 433.100 (вверху и внизу экрана). Без контактов, ключей и позывных. Настройки рации – как у всех.\n\n" +
            "Копия текущей памяти – в папке «бэкапы».",
            "Записать базовый", "Назад");
        if (r != "Записать базовый") return;
        // Profile 0 and language 1 are applied only for rebuild firmware, as in the main write
        // path.
        var want = TytDfu.Apply(img, File.ReadAllBytes(file));
        TytDfu.SetRadioId(want, TytDfu.RadioId(img));
        TytDfu.SetRadioName(want, TytDfu.RadioName(img));
        var rebuild = TytRadio.HasRebuild(ver);
        if (rebuild) TytDfu.ApplyProfile(want, 0);
        try
        {
            await Busy("Записываю базовый кодплаг…", "Не отключайте рацию.", (ui, c) =>
            {
                TytRadio.WriteAndVerify(model, want, ui);
                if (rebuild) TytRadio.SetLanguage(model, 1, ui, rebuild);
            });
        }
        catch (System.Exception e) { await Ask("Не получилось записать", Explain(e), "Назад"); return; }
        // The journal records the id read from the radio image, and an entry is made only when the
        // write succeeded.
        Journal.Write(TytDfu.RadioId(img), "", "TYT: базовый кодплаг", "OK", TytRadio.Title(model));
        Inputs(Picture("tyt-vfo.png"));
        await Ask("Базовый кодплаг записан", "Как получить кодплаг ЧВ:\n1. Нажмите «Запросить доступ» на экране кода или на сайте radio.draneno.example.\n2. Укажите позывной и команду.\n3. Когда администратор одобрит, программа сама получит код. Подключите рацию снова.\n\nКак ввести частоту вручную (режим VFO):\n1. Включите рацию.\n2. Разблокируйте клавиатуру: «Меню», затем «*».\n3. Зажмите красную кнопку (правая верхняя) на 5 секунд.", "Понятно");
        Inputs();
    }

    /// <summary>
    /// Returns true only after a flash that raised no error. Назад returns false without any
    /// message.
    /// </summary>
    async Task<bool> TytFlashFirmware(string fwFile, string fromVer)
    {
        string err;
        // Each pass shows the DFU picture, flashes, and logs the attempt with id 0. Only an error
        // saying the radio is in normal mode leads to another pass; any other error leaves the
        // loop.
        while (true)
        {
            Inputs(Picture("tyt-dfu.png"));
            var go = await Ask("Переключите рацию в режим DFU",
                "1. Выключите рацию. Кабель не вынимайте.\n2. Зажмите PTT и верхнюю боковую кнопку.\n3. Не отпуская их, включите рацию. Светодиод замигает.\n4. Отпустите кнопки и нажмите «Дальше».\n\nПрошивка заливается около полутора минут. Прерывать нельзя.",
                "Дальше", "Назад");
            Inputs();
            if (go != "Дальше") return false;
            err = null;
            var t0 = System.DateTime.Now;
            cableTimer.Stop();
            try
            {
                // The firmware file is read inside the worker lambda, so it is read again on each
                // attempt.
                await Busy("Обновляю прошивку TYT…", "Не отключайте рацию и не выключайте её.", (ui, c) =>
                    TytRadio.FlashFirmware(File.ReadAllBytes(fwFile), ui));
            }
            catch (System.Exception e) { err = Explain(e); }
            finally { cableTimer.Start(); }
            Journal.Write(0, "", "TYT: прошивка", err == null ? "OK" : "ОШИБКА",
                err ?? $"{(int)((System.DateTime.Now - t0).TotalSeconds)} с; {fromVer} → {Path.GetFileName(fwFile)}");
            if (err == null) return true;
            if (!err.Contains("обычном режиме"))
                break;
            await Ask("Рация не в режиме DFU", err, "Ещё раз");
        }

        // This is reached only after a non-retryable error, and err holds that error text.
        await Ask("Прошивка не обновилась", err + "\n\nЕсли рация не включается – включите её снова в режиме DFU (PTT + верхняя боковая) и нажмите «Проверить рацию»: на экране «рация не отвечает» есть пункт «залить прошивку заново».", "Назад");
        return false;
    }

    /// <summary>Рация не отвечает: в режиме DFU заливает прошивку из комплекта программы.</summary>
    async Task TytRescueFirmware()
    {
        var v = await Ask("Какая прошивка была в рации?", "Буква – первая в номере прошивки (меню «Информация» или наклейка).\n\n" +
                string.Join("\n", "DSVP".Select(c => $"{c} – {TytRadio.VariantText(c)}")) +
                "\n\nТолько для раций 10 Вт.", "D", "S", "V", "P", "Назад");
        if (v == "Назад") return;
        // The chosen letter plus "219" forms the version passed to FirmwareFile, so choosing S
        // looks up "S219".
        var f = TytRadio.FirmwareFile(v + "219");
        if (f == null)
        {
            await Ask("Нет файла прошивки", "В комплекте программы нет прошивки " + v + "219.074 – переустановите программу.", "Назад");
            return;
        }
        // "?" stands in the journal for the unknown previous version.
        if (await TytFlashFirmware(f, "?"))
            await Ask("Прошивка залита", "Выключите и включите рацию обычным способом и нажмите «Проверить рацию» – программа запишет кодплаг и ключи.", "Понятно");
    }

    /// <summary>Заводской кодплаг из комплекта программы – для восстановления рации.</summary>
    async Task TytFactory(string model, byte[] img, int id, string name)
    {
        // The caller supplies the id and name, so they survive the factory reset. Unlike the game
        // write, no profile, keys or language are applied.
        var file = System.IO.Path.Combine(AppPaths.FirmwareDir, "tyt", "MD-UV390-заводской-кодплаг.rdt");
        if (!File.Exists(file))
        {
            await Ask("Нет заводского кодплага", "В комплекте программы его нет – переустановите программу.", "Назад");
            return;
        }
        if (await Ask("Заводской кодплаг", "Для восстановления рации, которая после записи работает неправильно. Все каналы, контакты и настройки заменятся заводскими (Radio ID и имя рации останутся). Копия текущей памяти – в папке «бэкапы». Потом можно записать кодплаг игры заново.",
                "Записать заводской", "Назад") != "Записать заводской") return;
        var want = TytDfu.Apply(img, File.ReadAllBytes(file));
        TytDfu.SetRadioId(want, id);
        TytDfu.SetRadioName(want, name ?? "");
        try
        {
            await Busy("Записываю заводской кодплаг…", "Не отключайте рацию.", (ui, c) => TytRadio.WriteAndVerify(model, want, ui));
        }
        catch (System.Exception e) { await Ask("Не получилось записать", Explain(e), "Назад"); return; }
        // Only a successful write is logged; a failure ends the method at the catch.
        Journal.Write(id, name ?? "", "TYT: заводской кодплаг", "OK", TytRadio.Title(model));
        await Ask("Готово", "Заводской кодплаг записан и проверен.", "Готово");
    }

    /// <summary>Baofeng DM-32UV: калибровку рации программа не трогает.</summary>
    async Task Dm32Flow(string fw, string date, Dictionary<byte, byte[]> blocks, string port)
    {
        // The status fields are filled in before the backup and the server check, so the header
        // shows the radio even if the flow stops early.
        radioWarning = null;
        radioSeen = RadioCore.Dm32.Title;
        dm32Firmware = fw;
        dm32Date = date;
        UpdateStatus();
        RadioCore.Dm32.Backup(blocks);

        var sha = server?.Dm32Sha;
        var (cpsData, localSha) = ServerClient.LocalFile("dm32");
        // The download rule matches TytFlow's, but declining the code simply ends the flow because
        // offerNoCode is false.
        if (!string.IsNullOrEmpty(sha) && sha != localSha && !offline)
        {
            if (!ServerClient.CodeTypedThisRun && ServerClient.Code != null &&
                !await ConfirmCode("Чтобы скачать кодплаг для Baofeng DM-32UV, введите ваш код доступа.", offerNoCode: false))
                return;
            try
            {
                await Busy("Скачиваю кодплаг DM-32UV…", ServerClient.Dm32Name, (_, _) => cpsData = ServerClient.DownloadFile("dm32", sha));
            }
            catch (System.Exception e) { await Ask("Не удалось скачать кодплаг", e.Message, "Назад"); return; }
            UpdateStatus();
        }
        if (cpsData == null)
        {
            await Ask("Baofeng DM-32UV", $"Рация прочитана (прошивка {fw}), но кодплага для неё в программе нет – о доступе сообщит администратор.\n\nКопия памяти рации сохранена в папке «бэкапы».", "Назад");
            return;
        }

        // Plan builds the full set of target blocks, with serverId (0 without a server). Changed
        // lists the keys of blocks that differ from what was read, and Radio ID is taken from the
        // planned blocks.
        var cps = RadioCore.Dm32.FromCpsFile(cpsData);
        var name = ServerClient.Dm32Name;
        var title = !string.IsNullOrEmpty(name) ? name : "кодплаг DM-32UV";
        int serverId = server?.RadioId ?? 0;
        var want = RadioCore.Dm32.Plan(cps, blocks, serverId);
        var changed = RadioCore.Dm32.Changed(want, blocks);
        var id = RadioCore.Dm32.RadioIdOf(want);
        var chs = RadioCore.Dm32.Channels(cps).Select(c => new AChannel { Name = c.name, Rx = c.rx }).ToList();
        // The channel table stays visible only while this dialog is open.
        Inputs(ChannelTable(chs, ServerClient.Descriptions, false));
        // With no changed blocks the buttons are Готово and Назад, so the check below returns
        // without writing.
        var r = await Ask(changed.Count == 0 ? "Baofeng DM-32UV: кодплаг «" + title + "» уже в рации" : "Baofeng DM-32UV: записать кодплаг «" + title + "»",
            $"Прошивка {fw} (дата сборки {date}). Radio ID {id}." +
            (changed.Count == 0 ? " В рации уже этот кодплаг." : $" Будут записаны {changed.Count} блоков памяти: {chs.Count} каналов, контакты, зоны, ключи и настройки. Калибровку рации программа не трогает; копия прежней памяти – в папке «бэкапы»."),
            changed.Count == 0 ? new[] { "Готово", "Назад" } : new[] { "Записать", "Назад" });
        Inputs();
        if (r != "Записать") return;

        var t0 = System.DateTime.Now;
        string fail = null;
        cableTimer.Stop();
        try
        {
            // Only changed blocks are sent. If Changed returned three keys, the dictionary passed
            // to WriteAndVerify holds just those three entries.
            await Busy("Записываю Baofeng DM-32UV…", "Не отключайте рацию. После записи программа переподключится и проверит.", (ui, c) =>
                RadioCore.Dm32.WriteAndVerify(port, want.Where(k => changed.Contains(k.Key)).ToDictionary(k => k.Key, k => k.Value), ui));
        }
        catch (System.Exception e) { fail = Explain(e); }
        finally { cableTimer.Start(); }
        var secs = (int)(System.DateTime.Now - t0).TotalSeconds;
        Journal.Write(id, "", "DM-32UV: кодплаг", fail == null ? "OK" : "ОШИБКА", fail ?? $"{secs} с; {changed.Count} блоков; «{title}»");
        if (fail != null)
        {
            await Ask("Не получилось записать", fail + "\n\nВыключите и включите рацию и нажмите «Проверить рацию» снова. Копия прежней памяти – в папке «бэкапы».", "Назад");
            return;
        }

        Inputs(CanUnplug());
        var fin = await Ask("Готово", $"{RadioCore.Dm32.Title}: Radio ID {id}, кодплаг «{title}» записан за {secs} с – проверено.",
            "Готово", "Следующая рация");
        Inputs();
        if (fin == "Готово") Close();
    }

    // Крупная зелёная строка на карточке «Готово»
    static TextBlock CanUnplug() => new TextBlock
    {
        Text = "✓ Можно отключать рацию",
        FontSize = 26,
        FontWeight = Avalonia.Media.FontWeight.Bold,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(Green))
    };

    // «Нужен Radio ID»: номер 1–16776415 или 0, если человек нажал «Назад»
    async Task<int> AskRadioId()
    {
        // The text box lives across loop passes, so a rejected value stays visible for editing.
        var idBox = new TextBox { Watermark = "например 2501001", Width = 220 };
        Inputs(new TextBlock { Text = "Radio ID этой рации:" }, idBox);
        string bad = null;
        int id;
        while (true)
        {
            // Ask is started without awaiting, so Error(bad) runs after the new card is shown.
            var asked = Ask("Нужен Radio ID", "В рации нет Radio ID, и администратор его не выдал. Введите номер (1–16776415).", "Дальше", "Назад");
            Error(bad);     // Ask прячет ошибку – она показывается на новой карточке
            if (await asked == "Назад")
            {
                Inputs();
                return 0;
            }
            // The accepted range is 1 to 16776415. For example, 16777000 parses as an int but
            // fails the upper bound, and the loop asks again.
            if (int.TryParse(idBox.Text?.Trim(), out id) && id > 0 && id < 16776416) break;
            bad = "Radio ID – число от 1 до 16776415.";
        }
        Error(null);
        Inputs();
        return id;
    }
}
