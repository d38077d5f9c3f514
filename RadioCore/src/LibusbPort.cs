/*
 * Talks to the radio in USB DFU mode through the native libusb library on non-Windows systems. A
 * static resolver points the runtime at a bundled or system copy of libusb before the first import
 * is called. Present scans the bus for the vendor/product pair using its own short-lived context.
 * Open creates a context, polls until the device opens, claims interface 0 and picks an alternate
 * setting. The instance then keeps that context and handle and sends DFU class requests through
 * Ctl, whose no-device sentinel callers turn into a disconnect error or a null status.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace RadioCore;

// USB-порт через libusb в чистом .NET: так рация открывается на Mac и Linux.
public sealed partial class LibusbPort : IDfuPort, IDisposable
{
    const string Lib = "libusb-1.0";
    const ushort Vid = 0x0483, Pid = 0xDF11;

    /// <summary>
    /// ctx is the libusb context and h the opened device handle; both stay zero until Open assigns
    /// them.
    /// </summary>
    nint ctx, h;
    /// <summary>
    /// Set in Open only after the claim of interface 0 has succeeded.
    /// </summary>
    bool claimed;

    // В приложении библиотека лежит рядом с ним – вручную ищем её там
    static LibusbPort()
        => NativeLibrary.SetDllImportResolver(typeof(LibusbPort).Assembly, (name, asm, path) =>
        {
            // Returning zero for any other library name leaves it to the runtime's default
            // resolution.
            if (name != Lib) return IntPtr.Zero;
            // Copies next to the app are tried first, then the loader's own search for the Linux
            // soname, then the usual Homebrew locations on macOS; the first one that loads is
            // used.
            string[] candidates = [Path.Combine(AppPaths.AppDir, "libusb-1.0.dylib"),
                Path.Combine(AppPaths.AppDir, "libusb-1.0.so.0"), "libusb-1.0.so.0",
                "/opt/homebrew/lib/libusb-1.0.dylib", "/usr/local/lib/libusb-1.0.dylib"];
            foreach (string s in candidates)
                if (NativeLibrary.TryLoad(s, out IntPtr h)) return h;
            // Zero here makes the runtime fall back to its default probing for the library name.
            return IntPtr.Zero;
        });

    [DllImport(Lib)] static extern int libusb_init(out nint ctx);
    [DllImport(Lib)] static extern void libusb_exit(nint ctx);
    [DllImport(Lib)] static extern nint libusb_open_device_with_vid_pid(nint ctx, ushort vid, ushort pid);
    [DllImport(Lib)] static extern void libusb_close(nint h);
    [DllImport(Lib)] static extern int libusb_set_auto_detach_kernel_driver(nint h, int on);
    [DllImport(Lib)] static extern int libusb_claim_interface(nint h, int iface);
    [DllImport(Lib)] static extern int libusb_release_interface(nint h, int iface);
    [DllImport(Lib)] static extern int libusb_set_interface_alt_setting(nint h, int iface, int alt);
    [DllImport(Lib)] static extern int libusb_control_transfer(nint h, byte type, byte req,
        ushort value, ushort index, byte[] data, ushort len, uint timeout);
    [DllImport(Lib)] static extern int libusb_get_device_list(nint ctx, out nint list);
    [DllImport(Lib)] static extern void libusb_free_device_list(nint list, int unref);
    [DllImport(Lib)] static extern int libusb_get_device_descriptor(nint dev, byte[] desc);

    /// <summary>
    /// Uses its own context, so it works with no port open and can be called from Open's error
    /// path; any exception, such as a missing native library, yields false.
    /// </summary>
    public static bool Present()
    {
        try
        {
            if (libusb_init(out nint ctx) != 0) return false;
            try
            {
                int count = libusb_get_device_list(ctx, out nint list);
                // A negative count is an error code: the loop does not run, and the list is freed
                // only when it was actually obtained, with unref=1 also releasing each device.
                try
                {
                    // A USB device descriptor is 18 bytes, with idVendor at offset 8 and idProduct
                    // at offset 10.
                    var desc = new byte[18];
                    for (int i = 0; i < count; i++)
                    {
                        // The list is an array of device pointers, read one pointer width at a
                        // time.
                        nint dev = Marshal.ReadIntPtr(list, i * nint.Size);
                        if (libusb_get_device_descriptor(dev, desc) == 0
                            && BitConverter.ToUInt16(desc, 8) == Vid
                            && BitConverter.ToUInt16(desc, 10) == Pid)
                            return true;
                    }
                }
                finally { if (count >= 0) libusb_free_device_list(list, 1); }
            }
            finally { libusb_exit(ctx); }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>
    /// waitMs bounds the polling, e.g. 5000 allows about 20 tries 250 ms apart; on any failure the
    /// partly built port is disposed before the exception is rethrown.
    /// </summary>
    public static LibusbPort Open(int waitMs)
    {
        var p = new LibusbPort();
        try
        {
            if (libusb_init(out p.ctx) != 0)
                throw new DfuException("libusb не запустилась");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while ((p.h = libusb_open_device_with_vid_pid(p.ctx, Vid, Pid)) == nint.Zero
                   && sw.ElapsedMilliseconds < waitMs)
                Thread.Sleep(250);
            // Asking Present again separates a device that is on the bus but cannot be opened, for
            // example because of Linux permissions, from one that is absent.
            if (p.h == nint.Zero)
                throw new DfuException(Present()
                    ? "рация TYT видна, но открыть её нельзя (Linux: нужны права на USB – правило udev)"
                    : "рация TYT не найдена по USB");
            // Lets libusb detach a kernel driver bound to the interface so the claim can succeed;
            // the result is not checked.
            libusb_set_auto_detach_kernel_driver(p.h, 1);
            int rc = libusb_claim_interface(p.h, 0);
            if (rc != 0) throw new DfuException($"рация TYT занята другой программой (libusb {rc})");
            p.claimed = true;
            // Alternate setting 1 is tried first and setting 0 is used if that fails; the
            // fallback's result is not checked.
            if (libusb_set_interface_alt_setting(p.h, 0, 1) != 0)
                libusb_set_interface_alt_setting(p.h, 0, 0);
            return p;
        }
        catch { p.Dispose(); throw; }
    }

    /// <summary>
    /// Sends a control transfer with wIndex 0 (interface 0) and a 5-second timeout, returning the
    /// number of bytes transferred.
    /// </summary>
    int Ctl(byte type, byte req, ushort value, byte[] data, int len)
    {
        int r = libusb_control_transfer(h, type, req, value, 0, data, (ushort)len, 5000);
        // -4 is libusb's no-device code; any other negative result throws.
        if (r == -4) return int.MinValue; // рация отвалилась
        if (r < 0) throw new DfuException($"USB: ошибка {r} (запрос {req})");
        return r;
    }

    /// <summary>
    /// DFU DNLOAD (request 1) as a class, interface, host-to-device request (0x21), with the block
    /// number in wValue; after runs only once the transfer completed.
    /// </summary>
    public void Dnload(ushort block, byte[] data, Action? after)
    {
        if (Ctl(0x21, 1, block, data, data.Length) == int.MinValue)
            throw new DfuException("рация отключилась от USB");
        after?.Invoke();
    }

    /// <summary>
    /// DFU UPLOAD (request 2) as a device-to-host class request (0xA1).
    /// </summary>
    public byte[] Upload(ushort block, int len, Action? after)
    {
        var buf = new byte[len];
        int n = Ctl(0xA1, 2, block, buf, len);
        if (n == int.MinValue)
            throw new DfuException("рация отключилась от USB");
        after?.Invoke();
        // For example, asking for 1024 bytes and receiving 512 returns a 512-byte copy.
        return n < len ? buf[..n] : buf;   // короткий ответ – столько, сколько рация прислала
    }

    /// <summary>
    /// Reads the 6-byte DFU GETSTATUS reply; null means the radio is gone, either by the no-device
    /// code or by a transfer error while Present no longer finds it, while errors with the radio
    /// still present propagate.
    /// </summary>
    public byte[]? Status()
    {
        var buf = new byte[6];
        try { return Ctl(0xA1, 3, 0, buf, 6) == int.MinValue ? null : buf; }
        catch (DfuException) when (!Present()) { return null; }
    }

    /// <summary>
    /// CLRSTATUS (4) and ABORT (6) carry no data stage, and Ctl's return value is discarded.
    /// </summary>
    public void ClrStatus() => Ctl(0x21, 4, 0, Array.Empty<byte>(), 0);
    public void Abort() => Ctl(0x21, 6, 0, Array.Empty<byte>(), 0);
}
