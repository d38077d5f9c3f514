/*
 * Talks to the access server over HTTP and JSON, keeping its results as files in AppPaths.DataDir
 * and as values in Settings. Check is the hub: it first polls a pending access request, which on
 * approval supplies the code, then fetches the status that lists the codeplug, file hashes and any
 * app update, caching channel descriptions and remembering the last good answer in last. The
 * access code, a per-computer id and the app version go into the query of status, codeplug and
 * file requests. Downloads are checked against SHA-256 before being written. An update goes
 * through DownloadUpdate, then Restart, which leaves a marker that TakeUpdateResult reads on the
 * next launch.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RadioCore;

/// <summary>
/// Связь с сервером доступа (Settings.ServerUrl, HTTP+JSON): код доступа, запрос доступа,
/// кодплаг, файлы TYT и DM-32UV, обновление программы, журнал. Свои файлы – в AppPaths.DataDir.
/// </summary>
public static class ServerClient
{
    /// <summary>
    /// Eight seconds bounds the small JSON calls; Fetch uses the two-minute client for codeplugs
    /// and radio files.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(8) };
    static readonly HttpClient files = new() { Timeout = TimeSpan.FromMinutes(2) };
    static readonly HttpClient updates = new() { Timeout = Timeout.InfiniteTimeSpan };   // сроки ведёт UpdateDownload
    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties; reading ignores name
    /// case, and the local codeplug.json is written indented.
    /// </summary>
    static readonly JsonSerializerOptions opt = new() { IncludeFields = true, PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Set only after a complete ok status; DownloadFile and Dm32Name read the dm32 display name
    /// from it, so it is null before the first successful Check.
    /// </summary>
    static ServerStatus? last;       // последний ответ сервера
    /// <summary>
    /// Set by DownloadUpdate and read by Restart for the target version; if Restart runs without a
    /// download in this process, the marker's target is empty.
    /// </summary>
    static AppUpdate? downloaded;       // скачанное обновление, которое запустит Restart

    /// <summary>
    /// Three parts of the entry assembly version, for example 2.3.1; 1.0.0 when no entry assembly
    /// or version is available.
    /// </summary>
    public static string AppVersionText =>
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    /// <summary>
    /// Trailing slashes are trimmed, so a ServerUrl ending in a slash still joins the path with a
    /// single slash.
    /// </summary>
    static string Url(string path) => Settings.ServerUrl.TrimEnd('/') + "/" + path;

    // Компьютер для допуска входа по коду: постоянный случайный номер в настройках
    static string Pc
    {
        get
        {
            // Generated once as 32 hex digits (format N has no dashes) and kept in Settings, so
            // the same computer sends the same pc on every run.
            string? pc = Settings.Get("pc");
            if (pc == null)
                Settings.Set("pc", pc = Guid.NewGuid().ToString("N"));
            return pc;
        }
    }

    /// <summary>
    /// Only the code is escaped: the pc as generated here is hex and the version is digits and
    /// dots. With no code the parameter is sent empty.
    /// </summary>
    static string Query => "code=" + Uri.EscapeDataString(Code ?? "") + "&pc=" + Pc + "&v=" + AppVersionText;

    /// <summary>
    /// Blocks on the async call; a non-success status or a timeout throws, and Check turns that
    /// into state error.
    /// </summary>
    static JsonNode? GetJson(string path) => JsonNode.Parse(http.GetStringAsync(Url(path)).GetAwaiter().GetResult());

    public static string? Code
    {
        get => Settings.Get("code");
        // Assigning null stores an empty string.
        set => Settings.Set("code", value ?? "");
    }

    /// <summary>
    /// Check sets CodeTypedThisRun when an approved access request delivers the code during this
    /// run.
    /// </summary>
    public static bool CodeJustTyped, CodeTypedThisRun;

    // Запрос доступа, ждущий администратора (хранится между запусками)
    public static string? RequestToken
    {
        get => Settings.Get("request");
        // Cleared once the request is approved or rejected, or by ForgetCode; RequestAccess sets
        // it.
        set => Settings.Set("request", value ?? "");
    }

    // Забывает код и кодплаг, скачанный под ним
    public static void ForgetCode()
    {
        // The request token goes too, so an approved request cannot bring a code back on the next
        // Check.
        Code = null;
        RequestToken = null;
        DeleteCodeplug();
    }

    static void DeleteCodeplug()
    {
        // File.Delete does nothing for a missing file; removing both files makes Local return
        // null.
        File.Delete(CodeplugFile);
        File.Delete(LocalJson);
    }

    // Сравнимая форма кода: кириллица-двойник = латиница, без дефисов и пробелов
    public static string Normalize(string? code)
    {
        // Letters pair by position: Cyrillic А maps to Latin A, Cyrillic З to the digit 3.
        const string cyr = "АВСЕНКМРТХУЗ", lat = "ABCEHKMPTXY3";
        var sb = new StringBuilder();
        // Upper-casing first lets lower-case look-alikes match too; other Cyrillic letters are
        // kept as they are. Example: "ам-12" becomes "АМ-12", А and М map to A and M, the dash is
        // dropped, giving "AM12".
        foreach (char ch in (code ?? "").ToUpperInvariant())
        {
            int i = cyr.IndexOf(ch);
            if (i >= 0)
                sb.Append(lat[i]);
            else if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Fills a ServerStatus from the server and updates local state on the way; network and parse
    /// failures come back as State error with a message instead of throwing.
    /// </summary>
    public static ServerStatus Check()
    {
        var s = new ServerStatus();
        try
        {
            // A pending request is polled first: while it is pending or rejected the status
            // request is skipped, and a rejected token is cleared.
            if (RequestToken is string token)
            {
                var r = GetJson("api/request?token=" + Uri.EscapeDataString(token))!;
                s.User = (string?)r["user"];
                s.State = (string)r["state"]!;
                if (s.State == "rejected")
                    RequestToken = null;     // дальше – снова код или новый запрос
                // Anything but approved stops here; on approval the server's code replaces the
                // stored one and the token is dropped, so the status call below already sends the
                // new code.
                if (s.State != "approved")
                    return s;
                // одобрен: код и Radio ID приходят сами
                Code = (string)r["code"]!;
                CodeTypedThisRun = true;     // код пришёл одобрением в этом запуске – он считается данным
                RequestToken = null;
            }
            // без кода сервер ответит nocode – так заодно видно, есть ли связь
            var j = GetJson("api/status?" + Query)!;
            s.State = (string)j["state"]!;
            // A revoked code loses its downloaded codeplug, but the code itself stays stored.
            if (s.State == "revoked")
                DeleteCodeplug();
            if (s.State != "ok")
                return s;
            s.User = (string?)j["user"];
            // radioId is required: a missing or non-numeric value throws and the catch reports
            // State error.
            s.RadioId = (int)j["radioId"]!;
            s.RadioName = (string?)j["radioName"] ?? "";
            s.TytProfile = (int?)j["tytProfile"] ?? 0;
            s.Codeplug = j["codeplug"]?.Deserialize<CodeplugInfo>(opt);
            s.CodeplugState = (string?)j["codeplugState"] ?? "";
            s.CodeplugLatest = (string?)j["codeplugLatest"];
            var f = j["files"];
            // A missing files object or key yields an empty hash.
            string Sha(string k) => (string?)f?[k] ?? "";
            (s.Tyt390Sha, s.Tyt390LatSha, s.Tyt9600Sha, s.TytKeysSha, s.Dm32Sha) =
                (Sha("tyt390"), Sha("tyt390lat"), Sha("tyt9600"), Sha("tytkeys"), Sha("dm32"));
            s.Dm32Name = (string?)j["dm32Name"] ?? "";
            // Channel descriptions are cached to disk for the Descriptions property.
            if (j["descriptions"] is JsonObject d)
                File.WriteAllText(DescriptionsFile, d.ToJsonString());
            // Any update description marks the status: a valid one goes to App, otherwise
            // AppUpdateBad is set. Path.GetFileName drops directory parts from the file name, and
            // the hash must be exactly 64 hex digits.
            if (j["app"] is JsonObject a)
            {
                var u = new AppUpdate
                {
                    Version = Version.TryParse((string?)a["version"], out var v) ? v : null,
                    Notes = (string?)a["notes"] ?? "",
                    File = Path.GetFileName((string?)a["file"] ?? ""),
                    Sha256 = ((string?)a["sha256"] ?? "").ToLowerInvariant(),
                    Size = (long?)a["size"] ?? 0,
                    Mandatory = (bool?)a["mandatory"] ?? false,
                };
                // Описание обновления без номера версии, имени файла или настоящего sha256 – не предлагаем
                if (u.Version == null || u.File == "" || u.Size <= 0 || u.Sha256.Length != 64 || !u.Sha256.All(Uri.IsHexDigit))
                    s.AppUpdateBad = true;
                else
                    s.App = u;
            }
            // last changes only on a fully parsed ok answer; non-ok states return earlier and
            // errors skip this line.
            last = s;
        }
        catch (Exception e)
        {
            // HttpClient reports its own timeout as TaskCanceledException, shown here as a plain
            // message.
            s.State = "error";
            s.Error = e is TaskCanceledException ? "сервер не ответил вовремя" : e.Message;
        }
        return s;
    }

    // Позывной или имя вместо кода: код этого человека, если сервер его знает
    public static string? ResolveName(string name)
    {
        try
        {
            // Any failure, a non-success status or a missing code field yields null.
            var r = http.GetAsync(Url("api/resolve?name=" + Uri.EscapeDataString(name.Trim()))).GetAwaiter().GetResult();
            return r.IsSuccessStatusCode ? (string?)JsonNode.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult())?["code"] : null;
        }
        catch { return null; }
    }

    // Отправляет запрос доступа; null – отправлен, иначе текст ошибки
    public static string? RequestAccess(string name, string team, string unit)
    {
        try
        {
            // Posted as a JSON object with fields name, team and unit.
            var r = http.PostAsJsonAsync(Url("api/request"), new { name, team, unit }).GetAwaiter().GetResult();
            var j = JsonNode.Parse(r.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            // On failure the server's error text is preferred, else the numeric status, e.g.
            // сервер ответил 500.
            if (!r.IsSuccessStatusCode)
                return (string?)j?["error"] ?? "сервер ответил " + (int)r.StatusCode;
            // The stored token is what Check polls, on this and later runs.
            RequestToken = (string)j!["token"]!;
            return null;
        }
        catch (Exception e)
        {
            return e is TaskCanceledException ? "сервер не ответил вовремя" : e.Message;
        }
    }

    // ---- обновление программы ----
    static string UpdateDir => Path.Combine(AppPaths.DataDir, "обновление");
    static string UpdateMarker => Path.Combine(AppPaths.DataDir, "update.json");

    /// <summary>
    /// Fetches the installer named by update, verifies its SHA-256 and saves it in UpdateDir,
    /// returning the path for Restart. A hash mismatch throws FlashException and nothing is saved.
    /// </summary>
    public static string DownloadUpdate(AppUpdate update, IProgress ui, Func<bool> cancel)
    {
        var data = UpdateDownload.Fetch(updates,
            () => new HttpRequestMessage(HttpMethod.Get, Url("api/update/" + Uri.EscapeDataString(update.File))), update.Size, ui, cancel);
        if (Sha(data) != update.Sha256.ToLowerInvariant())
            throw new FlashException("Обновление скачалось с ошибкой: контрольная сумма не совпала. Нажмите «Повторить».");
        Directory.CreateDirectory(UpdateDir);
        string path = Path.Combine(UpdateDir, Path.GetFileName(update.File));
        File.WriteAllBytes(path, data);
        // Remembered so Restart can write the target version into the marker.
        downloaded = update;
        return path;
    }

    // Запускает установщик и оставляет метку: следующий запуск скажет, дошла ли версия
    public static void Restart(string path)
    {
        if (!File.Exists(path))
            throw new FlashException("нет файла установщика " + Path.GetFileName(path));
        // On non-Windows systems the file needs the execute bit; the mode set here is read, write
        // and execute for the owner only.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The marker is written before the installer starts, so the next launch can compare its
        // own version with target.
        File.WriteAllText(UpdateMarker, new JsonObject
        {
            ["target"] = downloaded?.Version?.ToString(3) ?? "",
            ["from"] = AppVersionText,
        }.ToJsonString());
        try
        {
            // Shell execution is used only on Windows; the returned Process is disposed at once
            // while the installer keeps running.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = OperatingSystem.IsWindows() })!.Dispose();
        }
        catch
        {
            // If the installer cannot start, the marker is removed so the next launch reports
            // nothing, and the error propagates.
            File.Delete(UpdateMarker);
            throw;
        }
    }

    /// <summary>
    /// Returns null when no marker exists. The marker is deleted after reading, so a result is
    /// reported once. Example: from 1.4.0 with target 1.5.0 and this run at 1.5.0 gives ok and
    /// версия 1.4.0 → 1.5.0; an empty or unparsable target always gives not ok.
    /// </summary>
    public static (bool ok, string note)? TakeUpdateResult()
    {
        if (!File.Exists(UpdateMarker))
            return null;
        var j = JsonNode.Parse(File.ReadAllText(UpdateMarker));
        File.Delete(UpdateMarker);
        string target = (string?)j?["target"] ?? "", from = (string?)j?["from"] ?? "";
        bool ok = Version.TryParse(target, out var t) && new Version(AppVersionText) >= t;
        return (ok, ok ? $"версия {from} → {AppVersionText}"
                       : $"установщик версии {target} не обновил программу: работает версия {AppVersionText}");
    }

    // Убирает скачанные установщики и недокачанные файлы
    public static void Cleanup()
    {
        // Removes the whole update folder and any *.part file directly in DataDir, such as one
        // left by an interrupted DownloadCodeplug.
        if (Directory.Exists(UpdateDir))
            Directory.Delete(UpdateDir, true);
        foreach (var f in Directory.GetFiles(AppPaths.DataDir, "*.part"))
            File.Delete(f);
    }

    // ---- кодплаг RT-4D ----
    public static string CodeplugFile => Path.Combine(AppPaths.DataDir, "codeplug.bin");
    static string LocalJson => Path.Combine(AppPaths.DataDir, "codeplug.json");

    public static CodeplugInfo? Local
    {
        get
        {
            // Both the image and its description must exist; a description that fails to parse
            // also counts as no local codeplug.
            if (!File.Exists(CodeplugFile) || !File.Exists(LocalJson))
                return null;
            try { return JsonSerializer.Deserialize<CodeplugInfo>(File.ReadAllText(LocalJson), opt); }
            catch (JsonException) { return null; }
        }
    }

    static void SaveLocal(CodeplugInfo cp) => File.WriteAllText(LocalJson, JsonSerializer.Serialize(cp, opt));

    /// <summary>
    /// Compares hashes, ignoring case, when both sides have one; otherwise the versions must be
    /// equal. With no local codeplug the answer is false.
    /// </summary>
    public static bool IsCurrent(CodeplugInfo cp)
    {
        var l = Local;
        if (l == null)
            return false;
        return !string.IsNullOrEmpty(cp.Sha256) && !string.IsNullOrEmpty(l.Sha256)
            ? cp.Sha256.Equals(l.Sha256, StringComparison.OrdinalIgnoreCase)
            : cp.Version == l.Version;
    }

    // Форматы кодплага, которые эта версия умеет писать
    public static bool FormatSupported(CodeplugInfo cp) => string.IsNullOrEmpty(cp.Format) || cp.Format == "rt4d";

    /// <summary>
    /// Downloads the requested version, checks it against the server hash when one is given and
    /// against looksLike, then stores it with its own hash and fingerprint.
    /// </summary>
    public static void DownloadCodeplug(CodeplugInfo cp, Func<byte[], bool> looksLike, Func<byte[], string> fingerprint)
    {
        var data = Fetch("api/codeplug?" + Query + "&version=" + cp.Version);
        if (!string.IsNullOrEmpty(cp.Sha256) && Sha(data) != cp.Sha256.ToLowerInvariant())
            throw new FlashException("Кодплаг скачался с ошибкой: контрольная сумма не совпала. Попробуйте ещё раз.");
        if (!looksLike(data))
            throw new FlashException("Сервер прислал файл, который не похож на кодплаг RT-4D. Сообщите администратору.");
        // Hash and fingerprint are taken from the bytes actually saved, so later checks do not
        // depend on what the server listed.
        cp.Sha256 = Sha(data);
        cp.Fingerprint = fingerprint(data);
        // Writing to .part and then moving over codeplug.bin keeps a half-written file from ever
        // sitting under the real name; the description is saved only after the move.
        File.WriteAllBytes(CodeplugFile + ".part", data);
        File.Move(CodeplugFile + ".part", CodeplugFile, true);
        SaveLocal(cp);
    }

    public static byte[] ReadCodeplug() => File.ReadAllBytes(CodeplugFile);

    // Кодплаг без описания или не совпавший со своим sha256 удаляется – сервер предложит его снова
    public static void EnsureCodeplugReadable()
    {
        if (!File.Exists(CodeplugFile))
            return;
        var l = Local;
        // A codeplug without a readable description, or whose bytes no longer hash to the stored
        // value, is deleted; with no stored hash only the description is checked.
        if (l == null || (!string.IsNullOrEmpty(l.Sha256) && Sha(ReadCodeplug()) != l.Sha256.ToLowerInvariant()))
            DeleteCodeplug();
    }

    // Отпечаток кодплага считается, если его ещё нет
    public static void RefreshLocalFingerprint(Func<byte[], string> fingerprint)
    {
        var l = Local;
        // Only an empty fingerprint is filled, so existing ones are never recomputed.
        if (l != null && string.IsNullOrEmpty(l.Fingerprint))
        {
            l.Fingerprint = fingerprint(ReadCodeplug());
            SaveLocal(l);
        }
    }

    // Прежние версии хранили кодплаг как master.bin / master.json
    public static void MigrateCodeplug()
    {
        string old = Path.Combine(AppPaths.DataDir, "master.bin");
        // Runs only when the old file exists and no new one does, so an existing codeplug.bin is
        // kept; the old JSON replaces any codeplug.json.
        if (!File.Exists(old) || File.Exists(CodeplugFile))
            return;
        File.Move(old, CodeplugFile);
        if (File.Exists(Path.ChangeExtension(old, ".json")))
            File.Move(Path.ChangeExtension(old, ".json"), LocalJson, true);
    }

    // Кодплаг из комплекта программы (папка firmware), если своего ещё нет
    public static void ImportBundle()
    {
        // The bundled description sits next to the bundled image; an existing own codeplug is
        // never replaced.
        string bin = Path.Combine(AppPaths.FirmwareDir, "codeplug.bin"), json = Path.ChangeExtension(bin, ".json");
        if (File.Exists(CodeplugFile) || !File.Exists(bin))
            return;
        var data = File.ReadAllBytes(bin);
        // Without a bundled description a default one is named; the hash is always computed here,
        // and Date falls back to the file's last-write day as yyyy-MM-dd.
        var cp = File.Exists(json) ? JsonSerializer.Deserialize<CodeplugInfo>(File.ReadAllText(json), opt)! : new CodeplugInfo { Name = "кодплаг из комплекта" };
        cp.Sha256 = Sha(data);
        cp.Date ??= File.GetLastWriteTime(bin).ToString("yyyy-MM-dd");
        File.WriteAllBytes(CodeplugFile, data);
        SaveLocal(cp);
    }

    // ---- файлы TYT и DM-32UV ----
    static string FilePath(string kind) => Path.Combine(AppPaths.DataDir, kind switch
    {
        "tytkeys" => "tytkeys.bin",
        "dm32" => "dm32.bin",
        _ => kind + ".rdt",
    });

    /// <summary>
    /// Kinds map to files: tytkeys and dm32 get .bin, any other kind such as tyt390 becomes
    /// tyt390.rdt.
    /// </summary>
    public static bool HaveFile(string kind) => File.Exists(FilePath(kind));

    /// <summary>
    /// Returns the local bytes with their lowercase hex hash for comparison with the server's, or
    /// two nulls when the file is missing.
    /// </summary>
    public static (byte[]? data, string? sha) LocalFile(string kind)
    {
        if (!HaveFile(kind))
            return (null, null);
        var data = File.ReadAllBytes(FilePath(kind));
        return (data, Sha(data));
    }

    /// <summary>
    /// A hash mismatch throws before anything is written, so a bad download never replaces the
    /// local file.
    /// </summary>
    public static byte[] DownloadFile(string kind, string sha)
    {
        var data = Fetch("api/file/" + kind + "?" + Query);
        if (Sha(data) != sha.ToLowerInvariant())
            throw new FlashException("Файл скачался с ошибкой: контрольная сумма не совпала. Попробуйте ещё раз.");
        File.WriteAllBytes(FilePath(kind), data);
        // The dm32 display name from the last status is saved beside the file, so Dm32Name still
        // has it on runs without a status.
        if (kind == "dm32" && !string.IsNullOrEmpty(last?.Dm32Name))
            File.WriteAllText(Dm32NameFile, last.Dm32Name);
        return data;
    }

    static string Dm32NameFile => Path.Combine(AppPaths.DataDir, "dm32.name");

    /// <summary>
    /// The saved name wins, then the last status's name; null when neither is set.
    /// </summary>
    public static string? Dm32Name =>
        File.Exists(Dm32NameFile) ? File.ReadAllText(Dm32NameFile).Trim() : string.IsNullOrEmpty(last?.Dm32Name) ? null : last.Dm32Name;

    // ---- описания каналов и журнал ----
    static string DescriptionsFile => Path.Combine(AppPaths.DataDir, "descriptions.json");

    public static Dictionary<string, string> Descriptions
    {
        get
        {
            // A missing or unreadable file, or JSON null, gives an empty dictionary.
            try { return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(DescriptionsFile)) ?? new(); }
            catch { return new(); }
        }
    }

    // Строка журнала уходит на сервер в фоне; ошибки связи не мешают работе
    public static void PostLog(int id, string name, string what, string result, string details)
    {
        try
        {
            string url = Url("api/log");
            // The payload, including Code and Pc from Settings, is built on the calling thread;
            // only the POST runs in the background.
            var line = new { code = Code, pc = Pc, machine = Environment.MachineName, version = AppVersionText, id, name, what, result, details };
            _ = Task.Run(async () =>
            {
                try
                {
                    // Each post is cut off after five seconds, the response is disposed unread and
                    // every error is swallowed.
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    (await http.PostAsJsonAsync(url, line, cts.Token)).Dispose();
                }
                catch { }
            });
        }
        catch { }
    }

    /// <summary>
    /// Lowercase hex of 64 characters, which is why server hashes are lower-cased before comparing.
    /// </summary>
    static string Sha(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    static byte[] Fetch(string path)
    {
        // The response is buffered whole; 403 gets its own message about the closed access code,
        // any other failure shows the status number.
        using var r = files.GetAsync(Url(path)).GetAwaiter().GetResult();
        if (!r.IsSuccessStatusCode)
            throw new FlashException(r.StatusCode == System.Net.HttpStatusCode.Forbidden
                ? "Сервер не дал файл: по этому коду доступа он закрыт."
                : "Сервер ответил " + (int)r.StatusCode + " – попробуйте позже.");
        return r.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
    }
}
