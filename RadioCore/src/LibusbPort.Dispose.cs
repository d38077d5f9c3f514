/*
 * Releases the interface, closes the handle, then exits the context, zeroing each so repeated
 * calls do nothing.
 */
namespace RadioCore;

public sealed partial class LibusbPort
{
    public void Dispose()
    {
        if (claimed) libusb_release_interface(h, 0);
        claimed = false;
        if (h != nint.Zero) libusb_close(h);
        h = nint.Zero;
        if (ctx != nint.Zero) libusb_exit(ctx);
        ctx = nint.Zero;
    }
}
