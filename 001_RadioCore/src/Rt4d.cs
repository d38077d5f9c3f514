namespace RadioCore;

// SKELETON – to be written (issue 4)
public static class Rt4d
{
    public sealed class RadioState
    {
        public bool NewLayout;
    }
    public static RadioState Inspect(string port, int attempts, IProgress ui, Func<bool> cancel, bool full = true) => throw new NotImplementedException();
    public static bool Ping(string port, int attempts) => throw new NotImplementedException();
    public static string Fingerprint(byte[] codeplug) => throw new NotImplementedException();
    public static bool LooksLikeCodeplug(byte[] data) => throw new NotImplementedException();
    public static string? VersionFromFileName(string? path) => null;
    // аналоговые каналы кодплага – для аналоговых раций (§5)
    public static List<AChannel> AnalogChannels(byte[] codeplug) => throw new NotImplementedException();
}
