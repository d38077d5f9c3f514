namespace RadioCore;

/// <summary>USB DFU-порт рации TYT: запросы DFU 1.1 (DNLOAD, UPLOAD, GETSTATUS, CLRSTATUS, ABORT).</summary>
public interface IDfuPort : IDisposable
{
    void Dnload(ushort block, byte[] data, Action? after);
    byte[] Upload(ushort block, int len, Action? after);
    byte[]? Status();
    void ClrStatus();
    void Abort();
}
