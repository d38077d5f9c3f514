namespace RadioCore;

// SKELETON – to be written (issue 6)
public static class Dm32
{
    public const string Title = "Baofeng DM-32UV";
    public static (string hw, string fw, Dictionary<byte, byte[]> blocks) ReadRadio(string port, IProgress ui, Func<bool> cancel) => throw new NotImplementedException();
    public static bool Ping(string port) => throw new NotImplementedException();
    public static void Backup(Dictionary<byte, byte[]> blocks) => throw new NotImplementedException();
    public static Dictionary<byte, byte[]> FromCpsFile(byte[] file) => throw new NotImplementedException();
    public static Dictionary<byte, byte[]> Plan(Dictionary<byte, byte[]> cps, Dictionary<byte, byte[]> blocks, int radioId) => throw new NotImplementedException();
    public static List<byte> Changed(Dictionary<byte, byte[]> want, Dictionary<byte, byte[]> blocks) => throw new NotImplementedException();
    public static int RadioIdOf(Dictionary<byte, byte[]> blocks) => throw new NotImplementedException();
    public static List<(string name, double rx)> Channels(Dictionary<byte, byte[]> cps) => throw new NotImplementedException();
    public static void WriteAndVerify(string port, Dictionary<byte, byte[]> blocks, IProgress ui) => throw new NotImplementedException();
}
