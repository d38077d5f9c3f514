namespace RadioCore;
/// <summary>Stream.ReadExactly появился только в .NET 7 – замена для .NET 6.</summary>
internal static class Compat
{
    public static void ReadExactly(this Stream s, byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            int n = s.Read(buffer, offset, count);
            if (n <= 0)
                throw new EndOfStreamException();
            offset += n;
            count -= n;
        }
    }

    public static void ReadExactly(this Stream s, byte[] buffer) => s.ReadExactly(buffer, 0, buffer.Length);
}
