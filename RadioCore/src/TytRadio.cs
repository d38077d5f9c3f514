/*
 * Runs the TYT radio's high-level jobs, namely reading the memory image, writing and verifying it,
 * writing keys, changing the menu language, loading a picture and flashing firmware, over a DFU
 * port chosen per platform. A job opens a port, wraps it in TytDfu with a progress callback and,
 * in most jobs, enters DFU mode and checks the connected model before acting. Jobs that make the
 * radio reboot wait, then reopen it with a longer timeout to verify or finish the change.
 * DfuException from the lower layer is rewrapped as FlashException. LastVersion and LastTestData
 * set by Read feed backup names and the calibration file, and UpdateDownload separately fetches a
 * file over HTTP with resumed ranges and retries.
 */
using System.Diagnostics;
using System.Management;

namespace RadioCore;

public static class TytRadio
{
    /// <summary>
    /// None means no device was seen, NoDriver that it exists but Windows reports a configuration
    /// error for it, Ready that it can be used.
    /// </summary>
    public enum Usb { None, NoDriver, Ready }
    public static string? LastBuildDate, LastVersion;
    /// <summary>
    /// Version suffix that marks the rebuilt firmware; it also forms part of the rebuilt firmware
    /// file names.
    /// </summary>
    public const string FirmwareTarget = "219.074";

    /// <summary>
    /// When set, these hooks replace the built-in detection and port opening.
    /// </summary>
    public static Func<Usb>? PlatformDetect;
    public static Func<int, IDfuPort>? PlatformOpen;
    /// <summary>
    /// On Windows, WMI lists PnP entities with the DFU vendor/product IDs: at least one with error
    /// code 0 gives Ready, only faulty ones give NoDriver, none or a failed query gives None; other
    /// systems scan through libusb.
    /// </summary>
    public static Usb Detect()
    {
        if (PlatformDetect != null) return PlatformDetect();
        if (!OperatingSystem.IsWindows())
            return LibusbPort.Present() ? Usb.Ready : Usb.None;
        try
        {
            using var s = new ManagementObjectSearcher(
                @"SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\VID_0483&PID_DF11%'");
            var devices = s.Get().Cast<ManagementObject>().ToList();
            if (devices.Count == 0) return Usb.None;
            // An entity with no error code value counts as 0, that is, working.
            return devices.Any(o => Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0) == 0)
                ? Usb.Ready : Usb.NoDriver;
        }
        catch (Exception) { return Usb.None; }
    }

    // Неудачно подключённое устройство Windows показывает как USB-устройство 0000/0002 с ошибкой
    public static bool UsbFailed()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var s = new System.Management.ManagementObjectSearcher(
                @"SELECT ConfigManagerErrorCode FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB\\VID_0000&PID_0002%'");
            // True only when such an entity reports a nonzero error code; on other systems or if
            // the query fails the answer is false.
            return s.Get().Cast<System.Management.ManagementObject>()
                .Any(o => Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0) != 0);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// The hook wins, then the Windows proxy port, then libusb elsewhere.
    /// </summary>
    static IDfuPort Open(int waitMs)
        => PlatformOpen != null ? PlatformOpen(waitMs)
           : OperatingSystem.IsWindows() ? StdfuProxyPort.Open(waitMs)
           : LibusbPort.Open(waitMs);

    /// <summary>
    /// Any model other than MD9600 is treated as the UV390 kind.
    /// </summary>
    public static string KindOf(string model) => model == "MD9600" ? "tyt9600" : "tyt390";

    // Прошивка с русским языком – «tyt390», без него – латинская «tyt390lat»
    public static string KindOf(string model, string? version) => model switch
    {
        "MD9600" => "tyt9600",
        _ => HasRussian(version) ? "tyt390" : "tyt390lat",
    };

    /// <summary>
    /// Picks the expected hash for a kind from the server status; unknown kinds fall back to the
    /// tyt390 hash, and a null status gives null.
    /// </summary>
    public static string? ShaOf(string kind, ServerStatus? s) => kind switch
    {
        "tyt9600" => s?.Tyt9600Sha,
        "tyt390lat" => s?.Tyt390LatSha,
        _ => s?.Tyt390Sha,
    };

    public static string Title(string model) => model == "MD9600" ? "TYT MD-9600" : "TYT MD-UV390";

    // Шкала на несколько проходов: этап, оканчивающийся на «2», идёт второй частью
    static Action<string, int, int> Bar(IProgress ui, int passes) => (stage, done, total) =>
        ui.Bar((stage.EndsWith("2") ? 1 : 0) * total + done, passes * total);

    /// <summary>
    /// Returns model, version and the full image; an unsupported radio is taken out of DFU mode
    /// before the error is thrown, and waitMs bounds how long Open waits for the device.
    /// </summary>
    public static (string model, string version, byte[] data) Read(
        IProgress ui, Func<bool> cancel, int waitMs = 5000)
    {
        ui.Status("Подключаюсь к рации TYT по USB…");
        using var port = Open(waitMs);
        // Two passes share one bar: with total 100, stage "read2" at done 30 reports 130 of 200,
        // while stages not ending in 2 fill the first half.
        var dev = new TytDfu(port, Bar(ui, 2));
        dev.Enter();
        if (!dev.Supported)
        {
            dev.Exit();
            throw new FlashException("эта рация не поддерживается – нужна TYT MD-UV390 "
                + "или MD-9600");
        }
        ui.Status($"Читаю {Title(dev.Model)} (два прохода со сверкой, около минуты)…");
        // Kept statically so Backup can put the version into file names.
        LastBuildDate = dev.BuildDate;
        LastVersion = dev.Version;
        // Калибровка читается отдельно и попадает в бэкап
        try { LastTestData = dev.TestData(); }
        catch (DfuException) { LastTestData = null; }
        // Exit runs in finally whether the read succeeds or throws.
        try { return (dev.Model, dev.Version, dev.ReadAll("read", cancel)); }
        catch (DfuException e) { throw new FlashException(e.Message); }
        finally { dev.Exit(); }
    }

    /// <summary>
    /// Writes the image, then after reboot reads it back through Read, backs up what was read and
    /// compares it with want; that Read also replaces LastVersion, LastBuildDate and LastTestData.
    /// </summary>
    public static void WriteAndVerify(string model, byte[] want, IProgress ui)
    {
        try
        {
            ui.Status($"Записываю {Title(model)}: стираю память…");
            byte[] got;
            string? diff;
            // The write port is closed before the radio reboots; verification opens a new one.
            using (var port = Open(10000))
            {
                var dev = new TytDfu(port, (stage, done, total) =>
                {
                    if (stage == "write" && done == 1)
                        ui.Status($"Записываю {Title(model)}… не отключайте рацию.");
                    // Erase progress fills the first 13 units and writing follows, e.g. write done
                    // 50 of total 100 shows 63 of 113.
                    ui.Bar(stage == "erase" ? done : 13 + done, 13 + total);
                });
                dev.Enter();
                // The model is checked before anything is written, so an image is never sent to a
                // different model.
                if (dev.Model != model)
                    throw new FlashException("подключена другая рация – запись отменена");
                dev.Write(want);
            }
            ui.Status("Рация перезагружается – жду её, чтобы проверить запись…");
            Thread.Sleep(3000);
            got = null!;
            // Failures on the first two attempts are swallowed with a 3-second pause; an exception
            // on the third propagates, and Read waits up to 30 s for the device each time.
            for (int attempt = 0; attempt < 3 && got == null; attempt++)
            {
                try
                {
                    got = Read(ui, () => false, 30000).data;
                }
                catch (Exception) when (attempt < 2)
                {
                    Thread.Sleep(3000);
                    continue;
                }
            }
            // The read-back image is saved, tagged, before comparison so it is kept even when
            // verification fails.
            Backup(model, got, "после-записи");
            // Diff returns null when the images match, otherwise an address that goes into the
            // error message.
            diff = TytDfu.Diff(want, got);
            if (diff != null)
                throw new FlashException(
                    $"после записи память рации отличается (адрес {diff}) – запишите ещё раз");
        }
        catch (DfuException e)
        {
            throw new FlashException(e.Message);
        }
    }

    // Запись ключей шифрования
    public static void WriteKeys(string model, byte[] dec, IProgress ui)
    {
        try
        {
            ui.Status($"Записываю ключи шифрования в {Title(model)}…");
            using var port = Open(10000);
            var dev = new TytDfu(port, (stage, done, total) => ui.Bar(done, total));
            dev.Enter();
            // On a model mismatch the radio is taken out of DFU mode before the write is refused.
            if (dev.Model != model)
            {
                dev.Exit();
                throw new FlashException("подключена другая рация – запись ключей отменена");
            }
            dev.WriteKeys(dec);
            dev.Exit();
        }
        catch (DfuException e)
        {
            throw new FlashException(e.Message);
        }
    }

    /// <summary>
    /// Saves an image as &lt;model&gt;-&lt;version&gt;-&lt;local timestamp&gt;[-tag].bin in the
    /// data folder's backups directory, using "?" when no version was read; any file error is
    /// swallowed so a backup never stops the calling job.
    /// </summary>
    public static void Backup(string model, byte[] img, string tag = "")
    {
        try
        {
            string dir = Path.Combine(AppPaths.DataDir, "бэкапы");
            Directory.CreateDirectory(dir);
            string name = $"TYT-{model}-{LastVersion ?? "?"}-{DateTime.Now:yyyyMMdd-HHmmss}"
                        + (tag != "" ? "-" + tag : "");
            File.WriteAllBytes(Path.Combine(dir, name + ".bin"), img);
            // Калибровка сохраняется отдельным файлом CPS «.test»
            if (LastTestData != null)
                File.WriteAllBytes(Path.Combine(dir, name + "-калибровка.test"),
                    CpsTest(LastTestData));
        }
        catch { }
    }
    /// <summary>
    /// Calibration bytes from the last Read, or null when none could be read.
    /// </summary>
    public static byte[]? LastTestData;

    // Файл CPS «.test» – 8 КБ (0x2000), заполненные 0xFF, калибровка с нулевого смещения
    public static byte[] CpsTest(byte[] testData)
    {
        // testData must fit in 0x2000 (8192) bytes, otherwise CopyTo throws; the rest of the file
        // stays 0xFF.
        byte[] test = Enumerable.Repeat((byte)0xFF, 0x2000).ToArray();
        testData.CopyTo(test, 0);
        return test;
    }

    // Русский язык есть в версии 219.071 и в пересборке
    public static bool HasRussian(string? version)
        => version != null && (version.EndsWith("219.071") || HasRebuild(version));

    // Пересборка узнаётся по окончанию версии
    public static bool HasRebuild(string? version) => version != null
        && version.EndsWith(FirmwareTarget);

    // Файл пересобранной прошивки для варианта рации (первая буква версии)
    public static string? FirmwareFile(string? version)
    {
        // Only variant letters D, S, V and P have a file: version "S…" looks for
        // TYT-S219.074-rebild-v5.15-10W.bin under the firmware tyt folder, and null is returned
        // when that file does not exist.
        if (string.IsNullOrEmpty(version) || "DSVP".IndexOf(version[0]) < 0) return null;
        string path = Path.Combine(AppPaths.FirmwareDir, "tyt",
            $"TYT-{version[0]}{FirmwareTarget}-rebild-v5.15-10W.bin");
        return File.Exists(path) ? path : null;
    }
    /// <summary>
    /// Describes the same variant letters; any other letter gives an empty string.
    /// </summary>
    public static string VariantText(char letter) => letter switch
    {
        'D' => "без GPS, с записью разговоров",
        'S' => "с GPS и записью разговоров",
        'V' => "без GPS, с базой контактов CSV",
        'P' => "с GPS и базой контактов CSV",
        _ => "",
    };

    // Язык меню записывается в память рации, затем проверяется после перезагрузки
    public static void SetLanguage(string model, byte lang, IProgress ui, bool rebuild = false)
    {
        // Writes the language, saves the previous language block, then after reboot reads the
        // language back and compares it.
        try
        {
            ui.Status($"Меняю язык меню {Title(model)}…");
            byte[]? block;
            using (var port = Open(10000))
            {
                var dev = new TytDfu(port, null);
                dev.Enter();
                if (dev.Model != model) { dev.Exit(); throw new FlashException("подключена другая рация – язык не меняю"); }
                try
                {
                    // Exit is called on failure here, so the radio leaves DFU mode before the
                    // exception escapes.
                    block = dev.SetLanguage(lang, rebuild);
                }
                catch
                {
                    dev.Exit();
                    throw;
                }
                // Null means there is nothing to back up or verify, so the method leaves DFU mode
                // and returns.
                if (block == null) { dev.Exit(); return; }
            }
            // Прежний блок языка сохраняется в бэкапы
            try
            {
                string dir = Path.Combine(AppPaths.DataDir, "бэкапы");
                Directory.CreateDirectory(dir);
                // The previous block is saved before verification, so it is kept even when the
                // check fails; file errors are ignored.
                string name = $"TYT-{model}-{DateTime.Now:yyyyMMdd-HHmmss}-блок-языка.bin";
                File.WriteAllBytes(Path.Combine(dir, name), block);
            }
            catch { }
            ui.Status("Рация перезагружается – проверяю язык…");
            Thread.Sleep(3000);
            // The reopen waits up to 30 s, longer than the first open, to let the radio come back
            // after rebooting.
            using (var port = Open(30000))
            {
                var dev = new TytDfu(port, null);
                dev.Enter();
                int got = dev.Language();
                dev.Exit();
                // The language read back must equal the requested byte exactly.
                if (got != lang)
                    throw new FlashException("язык после записи не тот – выключите и включите рацию и попробуйте снова");
            }
        }
        catch (DfuException e)
        {
            throw new FlashException(e.Message);
        }
    }

    public static void WritePicture(string model, byte[] pixels, IProgress ui)
    {
        try
        {
            ui.Status($"Загружаю картинку в {Title(model)}…");
            using (var port = Open(10000))
            {
                var dev = new TytDfu(port, null);
                dev.Enter();
                if (dev.Model != model) { dev.Exit(); throw new FlashException("подключена другая рация"); }
                // The first port is closed after the upload and the radio reboots before the
                // second session.
                dev.WritePicture(pixels);
            }
            // После перезагрузки рации включается показ картинки
            ui.Status("Рация перезагружается – включаю показ картинки…");
            Thread.Sleep(3000);
            using (var port = Open(30000))
            {
                var dev = new TytDfu(port, null);
                dev.Enter();
                // Exit is called only when EnablePicture returns false or throws; a true result
                // skips it.
                try { if (!dev.EnablePicture()) dev.Exit(); }
                catch { dev.Exit(); throw; }
            }
        }
        catch (DfuException e)
        {
            throw new FlashException(e.Message);
        }
    }

    // Обновление прошивки самой рации
    public static void FlashFirmware(byte[] bin, IProgress ui)
    {
        try
        {
            ui.Status($"Обновляю прошивку TYT – не отключайте рацию и не выключайте её…");
            using var port = Open(30000);
            var dev = new TytDfu(port, (stage, done, total) => ui.Bar(done, total));
            // The port goes to FlashFirmware without Enter or a model check.
            dev.FlashFirmware(bin);
        }
        catch (DfuException e)
        {
            throw new FlashException(e.Message);
        }
    }
}

/// <summary>
/// Fetch blocks the calling thread until the asynchronous download finishes.
/// </summary>
internal static class UpdateDownload
{
    // Скачивание с докачкой по диапазонам, до пяти попыток
    internal static byte[] Fetch(System.Net.Http.HttpClient client,
        Func<System.Net.Http.HttpRequestMessage> request, long size,
        IProgress ui, Func<bool> cancel, int idleMs = 30000, int retryMs = 2000)
        => FetchAsync(client, request, size, ui, cancel, idleMs, retryMs).GetAwaiter().GetResult();

    // Отмена проверяется таймером каждые 100 мс; молчание сервера дольше idleMs
    // обрывает попытку
    private static async Task<byte[]> FetchAsync(System.Net.Http.HttpClient client,
        Func<System.Net.Http.HttpRequestMessage> request, long size,
        IProgress ui, Func<bool> cancel, int idleMs, int retryMs)
    {
        // elapsed runs across all attempts, so the shown speed is bytes moved so far divided by
        // total time, including bytes later discarded by a restart.
        Stopwatch elapsed = Stopwatch.StartNew();
        long transferred = 0;
        long total = size;
        using var stopped = new CancellationTokenSource();
        // Polls the cancel callback every 100 ms from the start; ObjectDisposedException is
        // ignored for a tick that fires after the token source is disposed.
        using var timer = new System.Threading.Timer(_ =>
        { try { if (cancel?.Invoke() ?? false) stopped.Cancel(); } catch (ObjectDisposedException) { } },
            null, 0, 100);
        CancellationToken token = stopped.Token;
        using var data = new MemoryStream();
        void status(string? suffix = null)
        {
            // The 0.1 s floor avoids dividing by zero right at the start.
            double speed = transferred / Math.Max(0.1, elapsed.Elapsed.TotalSeconds);
            string sizeStatus = total > 0
                ? $"{data.Length / 1048576.0:0.0} из {total / 1048576.0:0.0} МБ ({Math.Min(100, data.Length * 100 / total)}%)"
                : $"{data.Length / 1048576.0:0.0} МБ";
            ui?.Status($"Скачано {sizeStatus} · {speed / 1024:0} КБ/с"
                       + (suffix == null ? "" : "\n" + suffix));
            // The bar uses 10000 steps, e.g. 30 MB of 120 MB reports 2500.
            if (total > 0) ui?.Bar((int)Math.Min(10000, data.Length * 10000 / total), 10000);
        }
        string? etag = null;
        try
        {
            for (int attempt = 0; attempt < 5; attempt++)
            {
                token.ThrowIfCancellationRequested();
                status(attempt == 0 ? "Подключаюсь к серверу…"
                                    : $"Восстанавливаю соединение, попытка {attempt + 1} из 5…");
                try
                {
                    using var rq = request();
                    // Resuming asks for bytes from the current length on; If-Range with a strong
                    // ETag makes the server send the whole file instead if it changed.
                    if (data.Length > 0)
                    {
                        rq.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(data.Length, null);
                        if (etag != null) rq.Headers.TryAddWithoutValidation("If-Range", etag);
                    }
                    using var headerTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Waiting for response headers is limited to idleMs.
                    headerTimeout.CancelAfter(idleMs);
                    using var response = await client.SendAsync(rq,
                        System.Net.Http.HttpCompletionOption.ResponseHeadersRead, headerTimeout.Token).ConfigureAwait(false);
                    int code = (int)response.StatusCode;
                    // 408, 429 and 5xx throw IOException and are retried; any other status besides
                    // 200 and 206 throws InvalidDataException, which is not retried.
                    if (code is 408 or 429 or >= 500)
                        throw new System.IO.IOException($"сервер временно недоступен ({code})");
                    if (response.StatusCode is not (System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.PartialContent))
                        throw new System.IO.InvalidDataException($"сервер ответил {code}");
                    if (response.StatusCode == System.Net.HttpStatusCode.PartialContent)
                    {
                        var range = response.Content.Headers.ContentRange;
                        // A 206 is accepted only when it starts exactly at the bytes held and runs
                        // to the end, e.g. holding 1000 of 5000 bytes requires 1000-4999/5000, and
                        // its length must match size when size is known.
                        if (range is null || range.Unit != "bytes" || range.From != data.Length ||
                            range.To is null || range.Length is null || range.To != range.Length - 1 ||
                            (size > 0 && range.Length != size))
                            throw new System.IO.InvalidDataException("сервер прислал неверный диапазон файла");
                        if (total <= 0)
                            total = range.Length ?? 0;
                    }
                    else
                    {
                        // A 200 carries the whole file, so any partial data is dropped.
                        data.SetLength(0);
                        data.Position = 0;
                        if (size > 0 && response.Content.Headers.ContentLength is long length && length != size)
                            throw new System.IO.InvalidDataException("размер обновления на сервере изменился – проверьте обновления заново");
                        if (total <= 0)
                            total = response.Content.Headers.ContentLength ?? 0;
                    }
                    // Only a strong ETag is kept, since If-Range needs a strong validator.
                    etag = response.Headers.ETag is null || response.Headers.ETag.IsWeak
                        ? null : response.Headers.ETag.ToString();
                    using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    var buffer = new byte[65536];
                    var reportClock = Stopwatch.StartNew();
                    while (true)
                    {
                        using var idle = CancellationTokenSource.CreateLinkedTokenSource(token);
                        idle.CancelAfter(idleMs);
                        // Each read gets a fresh idleMs limit; hitting it raises
                        // OperationCanceledException, which the retry filter accepts while the
                        // user has not cancelled.
                        var read = stream.ReadAsync(buffer.AsMemory(), idle.Token).AsTask();
                        var silence = Stopwatch.StartNew();
                        while (!read.IsCompleted)
                        {
                            // Wakes at least once a second to show how long the server has been
                            // silent.
                            await Task.WhenAny(read, Task.Delay(1000, token)).ConfigureAwait(false);
                            token.ThrowIfCancellationRequested();
                            if (!read.IsCompleted) status($"Жду данные от сервера… {silence.Elapsed.TotalSeconds:0} с");
                        }
                        int count = await read.ConfigureAwait(false);
                        if (count == 0) break;
                        // Data beyond the expected total is rejected without retry.
                        if (total > 0 && data.Length + count > total)
                            throw new System.IO.InvalidDataException("полученный файл больше ожидаемого");
                        data.Write(buffer, 0, count);
                        transferred += count;
                        // Progress text is refreshed at most every 250 ms.
                        if (reportClock.ElapsedMilliseconds >= 250)
                        {
                            status();
                            reportClock.Restart();
                        }
                    }
                    // Поток закончился, но данных меньше заявленного – соединение оборвалось
                    if (total > 0 && data.Length != total)
                        throw new System.IO.IOException("соединение оборвалось до окончания скачивания");
                    token.ThrowIfCancellationRequested();
                    status("Скачивание завершено. Проверяю целостность…");
                    ui?.Bar(10000, 10000);
                    return data.ToArray();
                }
                catch (Exception error)
                when ((error is System.Net.Http.HttpRequestException || (error is System.IO.IOException
                      && error is not System.IO.InvalidDataException) || error is OperationCanceledException)
                      && !token.IsCancellationRequested)
                {
                    // Network errors, I/O errors other than InvalidDataException, and timeouts are
                    // retried unless the user cancelled; a failure on the fifth attempt ends with
                    // a wrapped IOException.
                    if (attempt == 4)
                        throw new System.IO.IOException(
                            "Не удалось скачать обновление после 5 попыток. Проверьте соединение и нажмите «Повторить».", error);
                    // Файл получен целиком – докачивать нечего (иначе HTTP 416)
                    if (total > 0 && data.Length == total) { data.SetLength(0); data.Position = 0; }
                    // The wait doubles each time: with retryMs 2000 it is 2, 4, 8 and then 16 s.
                    int delay = retryMs * (1 << attempt);
                    status($"Связь прервалась. Повторная попытка через {delay / 1000} с…");
                    await Task.Delay(delay, token).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // User cancellation surfaces as OperationCanceledException with a readable message.
            throw new OperationCanceledException("Скачивание отменено");
        }
        throw new System.IO.IOException("Скачивание не завершено");
    }
}
