/*
 * Starts the Avalonia desktop app with App and a platform-detected backend.
 */
using Avalonia;

namespace RT4DApp;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>().UsePlatformDetect().StartWithClassicDesktopLifetime(args);
}
