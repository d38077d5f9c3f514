/*
 * Keeps key=value settings read once from flasher.ini beside the program and then from
 * settings.ini in the data folder, so the data-folder file wins on duplicate keys. Keys compare
 * without regard to case. Set updates the cache and rewrites only the data-folder file.
 */
using System.Text;

namespace RadioCore;

public static class Settings
{
    private static Dictionary<string, string>? cache;

    private static string FilePath => Path.Combine(AppPaths.DataDir, "settings.ini");

    private static Dictionary<string, string> All()
    {
        // Once the cache is filled, neither file is read again for the life of the process.
        if (cache != null)
            return cache;
        cache = new(StringComparer.OrdinalIgnoreCase);
        foreach (var path in new[] { Path.Combine(AppPaths.AppDir, "flasher.ini"), FilePath })
        {
            if (!File.Exists(path))
                continue;
            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                var t = line.Trim();
                // Blank lines, lines starting with # and lines without = are skipped. Splitting at
                // the first = keeps later ones in the value, so 'a = b=c' gives key a and value
                // b=c.
                if (t == "" || t.StartsWith("#") || !t.Contains('='))
                    continue;
                int i = t.IndexOf('=');
                cache[t[..i].Trim()] = t[(i + 1)..].Trim();
            }
        }
        return cache;
    }

    public static string? Get(string key, string? def = null)
        => All().TryGetValue(key, out var v) && v != "" ? v : def;

    public static void Set(string key, string value)
    {
        All()[key] = value;
        var lines = File.Exists(FilePath) ? File.ReadAllLines(FilePath, Encoding.UTF8).ToList() : [];
        // Lines are matched on the text before their first =, ignoring case. The first match is
        // replaced, otherwise the pair is appended, and all other lines, comments included, are
        // kept.
        int i = lines.FindIndex(l => l.Split('=')[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase));
        if (i >= 0)
            lines[i] = key + "=" + value;
        else
            lines.Add(key + "=" + value);
        File.WriteAllLines(FilePath, lines, new UTF8Encoding(false));
    }

    public static string ServerUrl => Get("server", "https://flash-service.example")!;
}
