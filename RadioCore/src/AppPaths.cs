/*
 * Resolves the folders the program works with: where bundled resources, firmware and drivers are
 * read from, where per-user data is written, and which platform build folder name applies.
 * Resource paths follow the macOS bundle layout only when one is detected, and the data path falls
 * back from an environment override to a per-user or program folder.
 */
using System.Runtime.InteropServices;

namespace RadioCore;

public static class AppPaths
{
    public static string AppDir => AppContext.BaseDirectory;

    // в пакете macOS ресурсы лежат в папке Resources; ResourcesOverride – явное переопределение
    public static string? ResourcesOverride;
    /// <summary>
    /// ResourcesOverride wins. Otherwise, on macOS, the Resources folder beside the executable's
    /// parent folder is used only if it has a firmware subfolder, e.g. AppDir
    /// …/Foo.app/Contents/MacOS/ gives …/Foo.app/Contents/Resources. In every other case AppDir is
    /// used.
    /// </summary>
    public static string ResourcesDir
    {
        get
        {
            if (ResourcesOverride != null)
                return ResourcesOverride;
            string packaged = Path.GetFullPath(Path.Combine(AppDir, "..", "Resources"));
            return OperatingSystem.IsMacOS() && Directory.Exists(Path.Combine(packaged, "firmware"))
                ? packaged : AppDir;
        }
    }
    public static string FirmwareDir => Path.Combine(ResourcesDir, "firmware");
    public static string DriversDir => Path.Combine(ResourcesDir, "drivers");

    // папка .app, из которой запущена программа; null – запуск не из пакета
    public static string? MacBundle
    {
        get
        {
            // Walks from AppDir up through each parent and returns the nearest folder whose name
            // ends in .app, ignoring case.
            for (var d = new DirectoryInfo(AppDir); d != null; d = d.Parent)
                if (d.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
                    return d.FullName;
            return null;
        }
    }

    public static string DataDir
    {
        get
        {
            string? env = Environment.GetEnvironmentVariable("RADIO_DATA_DIR");
            // A non-empty RADIO_DATA_DIR wins. Outside macOS the program folder is used only if a
            // test write there succeeds. The chosen folder is created on every read of this
            // property.
            string dir = !string.IsNullOrEmpty(env)
                ? env
                : OperatingSystem.IsMacOS()
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "Library", "Application Support", "RT4D-Flasher")
                    : Writable(AppDir) ? AppDir
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "RT4D-Flasher");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Any exception while creating or deleting the probe file counts as not writable.
    /// </summary>
    private static bool Writable(string dir)
    {
        try
        {
            string p = Path.Combine(dir, ".write-test");
            File.WriteAllText(p, "");
            File.Delete(p);
            return true;
        }
        catch { return false; }
    }

    // имя папки сборки для текущей платформы
    public static string Rid
    {
        get
        {
            // Android is checked before the desktop systems. Windows maps to the same folder name
            // whatever the machine's architecture.
            if (OperatingSystem.IsAndroid())
                return "android";
            if (OperatingSystem.IsWindows())
                return "win7-x86";
            if (OperatingSystem.IsMacOS())
                return RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "osx-arm64" : "osx-x64";
            return "linux-x64";
        }
    }
}
