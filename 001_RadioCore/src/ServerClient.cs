namespace RadioCore;

// SKELETON – to be written (issue 3)
public static class ServerClient
{
    public static string AppVersionText => "1.0.0";
    public static ServerStatus Check() => throw new NotImplementedException();
    public static string? Code { get; set; }
    public static void ForgetCode() => throw new NotImplementedException();
    public static bool CodeJustTyped, CodeTypedThisRun;
    public static string? RequestToken;
    public static string Normalize(string? code) => throw new NotImplementedException();
    public static string? ResolveName(string name) => throw new NotImplementedException();
    public static string? RequestAccess(string name, string team, string unit) => throw new NotImplementedException();
    public static string ApplyUpdate(AppUpdate update, IProgress ui, Func<bool> cancel) => throw new NotImplementedException();
    public static void Restart(string path) => throw new NotImplementedException();
    public static (bool ok, string note)? TakeUpdateResult() => null;
    public static void Cleanup() { }
    public static string CodeplugFile => Path.Combine(AppPaths.DataDir, "codeplug.bin");
    public static CodeplugInfo? Local => null;
    public static bool IsCurrent(CodeplugInfo cp) => throw new NotImplementedException();
    public static bool FormatSupported(CodeplugInfo cp) => throw new NotImplementedException();
    public static void DownloadCodeplug(CodeplugInfo cp, Func<byte[], bool> looksLike, Func<byte[], string> fingerprint) => throw new NotImplementedException();
    public static byte[] ReadCodeplug() => throw new NotImplementedException();
    public static void EnsureCodeplugReadable() { }
    public static void RefreshLocalFingerprint(Func<byte[], string> fingerprint) { }
    public static void MigrateCodeplug() { }
    public static void ImportBundle() { }
    public static bool TytHave(string kind) => false;
    public static (byte[]? data, string? sha) TytLocal(string kind) => (null, null);
    public static byte[] DownloadTyt(string kind, string sha) => throw new NotImplementedException();
    public static string? Dm32Name => null;
    public static Dictionary<string, string> Descriptions => new();
    public static void PostLog(int id, string name, string what, string result, string details) { }
}
