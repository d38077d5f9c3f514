/*
 * Tests for the server side of the program: access codes, access requests, revocation and limits,
 * program updates and codeplug downloads. Stand starts the server stub on a loopback port and
 * opens a Sandbox whose settings point at it. Admin posts forms to the stub's admin endpoints to
 * change its state while the window waits. ServerClient keeps static state (Code, Local,
 * RequestToken, CodeTypedThisRun), which tests set before Ui.Open to model what an earlier run
 * left. Status reads the window's private status controls by reflection, so renaming those fields
 * breaks these tests.
 */
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using RadioCore;
using RadioServer;
using RT4DApp;

namespace RT4D.Tests;

/// <summary>The server stand-in on a free loopback port and a sandbox whose settings point at it.</summary>
public sealed class Stand : IDisposable
{
    public readonly ServerStub Server;
    public readonly Sandbox Box;
    public readonly string Files, State;
    static readonly HttpClient http = new();

    public Stand(byte[]? codeplug = null)
    {
        // The random suffix gives each Stand its own folders under the temp path; Dispose deletes
        // this root.
        string root = Path.Combine(Path.GetTempPath(), "rt4d-srv-" + Guid.NewGuid().ToString("N")[..8]);
        Files = Directory.CreateDirectory(Path.Combine(root, "files")).FullName;
        State = Path.Combine(root, "state");
        if (codeplug != null)
        {
            File.WriteAllBytes(Path.Combine(Files, "codeplug.bin"), codeplug);
            // The name "Игра" and the date here are what later assertions find on the offer card
            // and in the status rows.
            File.WriteAllText(Path.Combine(Files, "codeplug.json"), "{\"version\":1,\"name\":\"Игра\",\"date\":\"2025-06-01\",\"format\":\"rt4d\"}");
        }
        // Port 0 lets the system choose a free port; Server.Url carries the real one.
        Server = ServerStub.Start("http://127.0.0.1:0", State, Files);
        Box = new Sandbox(Server.Url);
        // ServerClient is static, so the flag left by an earlier test is cleared; a stored code
        // then counts as not typed in this run, and downloads ask for it again.
        ServerClient.CodeTypedThisRun = false;
    }

    /// <summary>
    /// .Result blocks the test thread until the whole body has been read.
    /// </summary>
    public string Get(string path) => http.GetStringAsync(Server.Url + path).Result;

    /// <summary>
    /// kv holds name, value pairs in turn, so its length must be even; each pair becomes one form
    /// field, and any failure status fails the test.
    /// </summary>
    public void Admin(string what, params string[] kv)
    {
        var form = new MultipartFormDataContent();
        for (int i = 0; i < kv.Length; i += 2)
            form.Add(new StringContent(kv[i + 1]), kv[i]);
        Assert.True(http.PostAsync(Server.Url + "/admin/" + what, form).Result.IsSuccessStatusCode);
    }

    // The program from its start: the radio card, then the server step
    public MainView Open()
    {
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "Radtel RT-4D");
        return v;
    }

    public void Dispose()
    {
        Server.Dispose();
        Box.Dispose();
        // The parent of State is the root, which also holds Files, so one delete clears both.
        // Errors are swallowed so a locked file does not fail the test.
        try { Directory.Delete(Path.GetDirectoryName(State)!, true); } catch { }
    }
}

public class ServerTests
{
    /// <summary>
    /// The field is looked up by name among private instance fields; the null-forgiving operators
    /// mean a wrong name ends in NullReferenceException.
    /// </summary>
    static T Field<T>(MainView v, string name) =>
        (T)typeof(MainView).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(v)!;

    // The status line and rows of the window
    static string Status(MainView v) => Field<TextBlock>(v, "serverText").Text + "\n" + string.Join("\n",
        Field<StackPanel>(v, "statusRows").Children.OfType<Grid>().SelectMany(g => g.Children.OfType<TextBlock>()).Select(t => t.Text));

    static void Type(MainView v, string title, string text, int i = 0)
    {
        v.Card(title);
        v.TypeInto(i, text);
        v.Press("Продолжить");
    }

    [AvaloniaFact]
    public void CodeTooShortWrongThenCallsignConnects()
    {
        using var t = new Stand();
        var v = t.Open();
        // "AB" is too short: the code card stays, only with a message. A well-formed wrong code
        // then changes the title to "Код не подошёл".
        Type(v, "Нужен код доступа", "AB");
        v.Card("Нужен код доступа");
        Assert.Contains("Код не подошёл.", v.CardText);
        Type(v, "Нужен код доступа", "ZZZZZ-ZZZZZ");
        // Typing the callsign "первый" is accepted, and the client then holds the stub's first
        // code, shown with name Первый and ID 1000001.
        Type(v, "Код не подошёл", "первый");
        v.Card("Подключите рацию");
        Assert.Equal(t.Server.FirstCode, ServerClient.Code);
        Assert.Contains("Сервер: подключено (Первый), Radio ID 1000001.", Status(v));
    }

    [AvaloniaFact]
    public void GoodCodeInCyrillicTwinsIsAccepted()
    {
        using var t = new Stand();
        var v = t.Open();
        // the same code typed with Cyrillic look-alikes where it has them
        string typed = new string(t.Server.FirstCode.Select(c => "ABCEHKMPTXY".IndexOf(c) is int i and >= 0 ? "АВСЕНКМРТХУ"[i] : c).ToArray());
        Type(v, "Нужен код доступа", typed);
        v.Card("Подключите рацию");
        Assert.StartsWith("Сервер: подключено (Первый)", Status(v));
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void WithoutServer(bool reachable)
    {
        using var t = new Stand();
        // This second Sandbox is made after the Stand, and the test expects its settings, not the
        // Stand's, to be the ones Ui.Open reads.
        using var gone = reachable ? null : new Sandbox();   // settings point at a port nobody listens on
        var v = t.Open();
        if (reachable)
            v.Answer("Нужен код доступа", "Без сервера");
        else
            v.Answer("Нет связи с сервером", "Без кодплага");
        v.Card("Подключите рацию");
        Assert.StartsWith("Сервер недоступен", Status(v));
    }

    [AvaloniaFact]
    public void ChangeCodeForgetsCodeAndCodeplugAndTheJournalReachesTheServer()
    {
        using var t = new Stand();
        ServerClient.Code = t.Server.FirstCode;
        // A stored code, codeplug file and metadata model what an earlier run left; the test
        // checks that changing the code wipes them.
        File.WriteAllBytes(ServerClient.CodeplugFile, new byte[16]);
        File.WriteAllText(Path.Combine(t.Box.Data, "codeplug.json"), "{\"Version\":1,\"Name\":\"Игра\",\"Fingerprint\":\"x\"}");
        var v = Ui.Open();
        v.Answer("Какая у вас рация?", "Сменить код");
        v.Answer("Сменить код доступа?", "Сменить");
        v.Card("Нужен код доступа");
        Assert.Null(ServerClient.Code);
        Assert.False(File.Exists(ServerClient.CodeplugFile));
        string log = Path.Combine(t.State, "journal.log");
        // The journal reaches the server's journal.log in the background, so the test polls for
        // the line instead of reading once.
        Ui.WaitFor(() => File.Exists(log) && File.ReadAllText(log).Contains("сменён пользователем"));
    }

    [AvaloniaTheory]
    [InlineData(true)]
    [InlineData(false)]
    public void AccessRequestApprovedOrRejected(bool approve)
    {
        using var t = new Stand(File.ReadAllBytes(Stubs.Served("codeplug.bin")));
        var v = t.Open();
        v.Answer("Нужен код доступа", "Запросить доступ");
        v.Answer("Запрос доступа", "Отправить");
        // Pressing "Отправить" with empty fields keeps the same card with a prompt to fill
        // callsign and team.
        v.Card("Запрос доступа");
        Assert.Contains("Заполните позывной и команду.", v.CardText);
        v.TypeInto(0, "Сокол");
        v.TypeInto(1, "Север");
        v.Press("Отправить");
        v.Card("Запрос доступа ждёт администратора");
        Assert.Contains("ждёт администратора", Status(v));
        if (approve)
            t.Admin("approve", "token", ServerClient.RequestToken!, "radioId", "2000002", "radioName", "Сокол", "cp", "1");
        else
            t.Admin("reject", "token", ServerClient.RequestToken!);
        v.Press("Проверить снова");
        if (approve)
        {
            // After approval the client holds the code, so the download goes through without the
            // confirm-code card.
            v.Answer("Доступен кодплаг «Игра»", "Скачать");     // код пришёл одобрением – вводить его не нужно
            v.Card("Подключите рацию");
            Assert.Contains("Сервер: подключено (Сокол), Radio ID 2000002.", Status(v));
            Assert.NotNull(ServerClient.Local);
            return;
        }
        v.Answer("Запрос доступа отклонён", "Понятно");
        v.Card("Нужен код доступа");
    }

    [AvaloniaTheory]
    [InlineData("revoke", "Код доступа отозван")]
    [InlineData("limit", "Допуски входа по коду кончились")]
    public void RevokedOrLimitAskForAnotherCode(string what, string title)
    {
        using var t = new Stand();
        ServerClient.Code = t.Server.FirstCode;
        File.WriteAllBytes(ServerClient.CodeplugFile, new byte[16]);
        if (what == "revoke")
            t.Admin("revoke", "code", t.Server.FirstCode);
        else
        {
            t.Admin("set", "code", t.Server.FirstCode, "limit", "1");
            // Another PC uses the only allowed login first, so the program's own check finds the
            // limit spent.
            Assert.Contains("\"ok\"", t.Get("/api/status?pc=other&code=" + t.Server.FirstCode));
        }
        var v = t.Open();
        v.Card(title);
        // Revoking removes the local codeplug file, while a spent limit keeps it.
        Assert.Equal(what == "revoke", !File.Exists(ServerClient.CodeplugFile));
    }

    // сервер перестал принимать коды: программа говорит об этом и работает без сервера
    [AvaloniaFact]
    public void RateLimitedCodesAreReportedAndTheProgramGoesOnOffline()
    {
        using var t = new Stand();
        var v = t.Open();
        Type(v, "Нужен код доступа", "ZZZZZ-ZZZZ1");
        // The first wrong code goes in on the code card and the loop adds WrongMax more, WrongMax
        // + 1 wrong codes in all, which trips the server's limit.
        for (int i = 2; i <= ServerStub.WrongMax + 1; i++)
            Type(v, "Код не подошёл", "ZZZZZ-ZZZZ" + i);
        v.Answer("Слишком много неверных попыток", "Продолжить");
        v.Card("Подключите рацию");
    }

    [AvaloniaFact]
    public void MandatoryUpdateResumesRestartsAndIsReportedNextStart()
    {
        using var t = new Stand();
        ServerClient.Code = t.Server.FirstCode;
        t.Admin("update", "version", "99.1.0", "notes", "Новое", "mandatory", "1");
        // The server reads this marker to break the first download and deletes it once used, which
        // is checked below.
        File.WriteAllText(Path.Combine(t.State, "update.drop"), "");   // the first download breaks half-way
        var v = t.Open();
        v.Card("Доступна новая версия программы 99.1.0");
        // A mandatory update offers "Выйти" instead of going on without it.
        Assert.Contains("Выйти", v.ButtonLabels);
        v.Press("Обновить");
        string marker = Path.Combine(t.Box.Data, "update.json");
        // update.json in the data folder appears only after the download has resumed and finished.
        Ui.WaitFor(() => File.Exists(marker), 60, () => v.CardTitle + " " + v.CardText);
        Assert.False(File.Exists(Path.Combine(t.State, "update.drop")));

        // this process stays at its version: the next start says the update did not take
        var again = Ui.Open();
        again.Card("Обновить не удалось");
        Assert.Contains("99.1.0", again.CardText);
        // The start above has already taken the result, so none is left.
        Assert.Null(ServerClient.TakeUpdateResult());
    }

    [AvaloniaTheory]
    [InlineData("00000000000000000000000000000000000000000000000000000000000000ff", "Обновить не удалось")]
    [InlineData("не sha256", "Обновление не прошло проверку")]
    public void UpdateWithWrongOrBadChecksum(string sha, string title)
    {
        using var t = new Stand();
        ServerClient.Code = t.Server.FirstCode;
        // The first hash is well formed but wrong, so the update is offered and fails after
        // download. The second is not a hash at all, so the update is refused before it is
        // offered.
        t.Admin("update", "version", "99.1.0", "notes", "Новое", "sha256", sha);
        var v = t.Open();
        if (title == "Обновить не удалось")
            v.Answer("Доступна новая версия программы", "Обновить");
        v.Card(title);
        if (title == "Обновить не удалось")
        {
            Assert.Contains("контрольная сумма", v.CardText);
            v.Answer(title, "Продолжить");
        }
        else
        {
            v.Answer(title, "Продолжить");
        }
        v.Card("Подключите рацию");
        // Neither case leaves the update marker.
        Assert.False(File.Exists(Path.Combine(t.Box.Data, "update.json")));
    }

    [AvaloniaFact]
    public void CodeplugOfferedConfirmedDownloadedAndShown()
    {
        using var t = new Stand(File.ReadAllBytes(Stubs.Served("codeplug.bin")));
        ServerClient.Code = t.Server.FirstCode;
        var v = t.Open();
        v.Answer("Доступен кодплаг «Игра»", "Скачать");
        Type(v, "Введите код доступа", "nope");
        v.Card("Введите код доступа");
        Assert.Contains("Код не совпал", v.CardText);
        // The lower-case code is accepted, so the comparison normalises case.
        Type(v, "Введите код доступа", t.Server.FirstCode.ToLowerInvariant());
        v.Card("Подключите рацию");
        Assert.Contains("Кодплаг: «Игра» от 2025-06-01", Status(v));
        Assert.False(string.IsNullOrEmpty(ServerClient.Local!.Fingerprint));
    }

    [Fact]
    public void NormalizeMapsCyrillicTwinsAndDropsSeparators() =>
        Assert.Equal("Y3312AB", ServerClient.Normalize(" узз 12-ab "));

    [Fact]
    public void CodeplugAccessAndChecksumsGuardDownloads()
    {
        using var t = new Stand(new byte[] { 1, 2, 3 });
        File.WriteAllBytes(Path.Combine(t.Files, "dm32.bin"), new byte[] { 9, 9 });
        ServerClient.Code = t.Server.FirstCode;
        var s = ServerClient.Check();
        var cp = s.Codeplug;
        // The format check returns false, so the download fails and nothing is kept as Local.
        Assert.Throws<FlashException>(() => ServerClient.DownloadCodeplug(cp, _ => false, _ => "fp"));
        Assert.Null(ServerClient.Local);
        string good = cp.Sha256;
        // Sixty-four zeros are a well-formed hash that does not match the served bytes.
        cp.Sha256 = new string('0', 64);
        Assert.Throws<FlashException>(() => ServerClient.DownloadCodeplug(cp, _ => true, _ => "fp"));
        cp.Sha256 = good;
        // The fingerprint callback gets the downloaded bytes: 3 bytes give "fp3", and the version
        // 1 comes from the served metadata.
        ServerClient.DownloadCodeplug(cp, _ => true, d => "fp" + d.Length);
        Assert.Equal(("fp3", 1), (ServerClient.Local!.Fingerprint, ServerClient.Local.Version));
        Assert.True(ServerClient.IsCurrent(s.Codeplug));

        // Another file's hash with a character added cannot match, so the download fails and
        // leaves no local file.
        Assert.Throws<FlashException>(() => ServerClient.DownloadFile("dm32", s.Tyt390Sha + "0"));
        Assert.False(ServerClient.HaveFile("dm32"));
        ServerClient.DownloadFile("dm32", s.Dm32Sha);
        Assert.Equal(s.Dm32Sha, ServerClient.LocalFile("dm32").sha);
    }
}
