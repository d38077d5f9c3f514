// Stand-in: the serial cable of a radio. Each emulated radio sits on its own pseudo-terminal;
// the program opens the slave side (/dev/pts/N) as its COM port. The radio is "plugged" while
// <state dir>/<kind>.unplugged does not exist; unplugged, it hears nothing and says nothing.
using System.Runtime.InteropServices;

namespace RadioStubs;

public abstract class PtyRadio : IDisposable
{
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc")] static extern int grantpt(int fd);
    [DllImport("libc")] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern nint ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] t);
    [DllImport("libc")] static extern void cfmakeraw(byte[] t);
    [DllImport("libc")] static extern int tcsetattr(int fd, int act, byte[] t);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buf, nint n);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buf, nint n);
    [DllImport("libc")] static extern int poll(ref PollFd fds, nuint n, int timeout);
    [StructLayout(LayoutKind.Sequential)] struct PollFd { public int fd; public short events, revents; }

    const int O_RDWR = 2, O_NOCTTY = 0x100, POLLIN = 1;
    readonly int master, slave;
    readonly Thread thread;
    volatile bool stop;

    /// <summary>Port name the program opens.</summary>
    public string PortName { get; }
    public string StateDir { get; }
    public abstract string Kind { get; }
    /// <summary>File that keeps the radio's memory across runs.</summary>
    protected string MemoryFile => Path.Combine(StateDir, Kind + ".bin");
    public bool Plugged => !File.Exists(Path.Combine(StateDir, Kind + ".unplugged"));
    readonly List<byte> heard = [];

    /// <summary>Keeps the last bytes heard outside a session; true once they are the greeting.</summary>
    protected bool Greeted(int b, byte[] greeting)
    {
        heard.Add((byte)b);
        if (heard.Count > greeting.Length) heard.RemoveAt(0);
        if (!heard.SequenceEqual(greeting)) return false;
        heard.Clear();
        return true;
    }

    protected PtyRadio(string stateDir)
    {
        StateDir = stateDir;
        Directory.CreateDirectory(stateDir);
        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("no pseudo-terminal");
        PortName = Marshal.PtrToStringAnsi(ptsname(master))!;
        // the slave stays open here too, so the master never sees a hang-up between sessions
        slave = open(PortName, O_RDWR | O_NOCTTY);
        var t = new byte[256];
        tcgetattr(slave, t);
        cfmakeraw(t);
        tcsetattr(slave, 0, t);
        thread = new Thread(Loop) { IsBackground = true, Name = "stub " + GetType().Name };
    }

    /// <summary>Starts answering; returns the port name.</summary>
    public string Start()
    {
        thread.Start();
        return PortName;
    }

    void Loop()
    {
        while (!stop)
        {
            try { Serve(); }
            catch (Exception e) when (!stop) { Console.Error.WriteLine($"{Kind}: {e.Message}"); }
        }
    }

    /// <summary>Reads one request and answers it; returns when nothing came.</summary>
    protected abstract void Serve();

    /// <summary>Next byte from the program, or -1 after ms of silence (always -1 unplugged).</summary>
    protected int ReadByte(int ms)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var b = new byte[1];
        while (!stop)
        {
            var p = new PollFd { fd = master, events = POLLIN };
            int left = (int)Math.Max(0, ms - sw.ElapsedMilliseconds);
            if (poll(ref p, 1, Math.Min(left, 100)) > 0 && read(master, b, 1) == 1)
            {
                if (Plugged) return b[0];
                continue;   // unplugged: what the program sends is lost
            }
            if (sw.ElapsedMilliseconds >= ms) break;
        }
        return -1;
    }

    /// <summary>n bytes, each within ms of the one before, or null.</summary>
    protected byte[]? Read(int n, int ms)
    {
        var r = new byte[n];
        for (int i = 0; i < n; i++)
        {
            int b = ReadByte(ms);
            if (b < 0) return null;
            r[i] = (byte)b;
        }
        return r;
    }

    protected void Send(params byte[] data)
    {
        if (Plugged && data.Length > 0) write(master, data, data.Length);
    }

    public void Dispose()
    {
        stop = true;
        if (thread.IsAlive) thread.Join(2000);
        close(slave);
        close(master);
        GC.SuppressFinalize(this);
    }
}
