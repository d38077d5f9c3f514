using System.Diagnostics;
using System.IO;
using System.Text;

namespace RadioCore;

/// <summary>
/// DFU port backed by the TytLink.exe helper in the "tyt" folder. The protocol is
/// line-based over stdin/stdout:
///   open [ms], close, find (yes when the radio is present),
///   C (CLRSTATUS), A (ABORT), S (status as hex, or "gone"),
///   D &lt;block&gt; &lt;hex&gt; (download), F (finish a download),
///   U &lt;block&gt; &lt;length&gt; (upload), R (uploaded data as hex).
/// Each answer is one line; a line starting with "E " is an error.
/// </summary>
public sealed class StdfuProxyPort : IDfuPort, IDisposable
{
    private readonly Process p;

    public static string Exe =>
        Path.Combine(AppPaths.AppDir, "tyt", "TytLink.exe");

    private StdfuProxyPort()
    {
        if (!File.Exists(Exe))
            throw new FlashException("в комплекте программы нет посредника TYT (папка tyt) – " +
                                     "переустановите программу");
        p = Process.Start(new ProcessStartInfo(Exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true,
            StandardOutputEncoding = new UTF8Encoding(false),
            WorkingDirectory = Path.GetDirectoryName(Exe)!,
        }) ?? throw new FlashException("посредник TYT не запустился");
        // Without AutoFlush a command can sit in the buffer while ReadLine waits for its answer,
        // and both sides block.
        p.StandardInput.AutoFlush = true;
    }

    private string Call(string cmd)
    {
        p.StandardInput.WriteLine(cmd);
        // Each command gets exactly one answer line, and the helper closing its output ends the
        // session.
        var r = p.StandardOutput.ReadLine() ?? throw new DfuException("посредник TYT закрылся");
        if (r.StartsWith("E ")) throw new DfuException(r[2..]);
        return r;
    }

    public static bool Present()
    {
        // Any failure, including a missing helper, counts as not present.
        try { using var h = new StdfuProxyPort(); return h.Call("find") == "yes"; }
        catch (Exception) { return false; }
    }

    public static StdfuProxyPort Open(int waitMs)
    {
        var h = new StdfuProxyPort();
        // On a failed open the helper is closed before the error propagates.
        try { h.Call("open " + waitMs); return h; } catch { h.Dispose(); throw; }
    }

    public void Dnload(ushort block, byte[] data, Action? after)
    {
        Call($"D {block} {Convert.ToHexString(data)}");
        try { after?.Invoke(); }
        finally { Call("F"); }
    }

    public byte[] Upload(ushort block, int len, Action? after)
    {
        Call($"U {block} {len}");
        // The callback runs between U and R, so status polling happens before the data are
        // requested.
        after?.Invoke();
        return Convert.FromHexString(Call("R"));
    }

    public byte[]? Status()
    {
        var r = Call("S");
        // "gone" becomes null, which TytDfu.StatusOrThrow turns into an error.
        return r == "gone" ? null : Convert.FromHexString(r);
    }

    public void ClrStatus() => Call("C");
    public void Abort() => Call("A");

    public void Dispose()
    {
        // The helper is asked to close and given 2 s before it is killed.
        try { if (!p.HasExited) { p.StandardInput.WriteLine("close"); if (!p.WaitForExit(2000)) p.Kill(); } }
        catch { }
        p.Dispose();
    }
}
