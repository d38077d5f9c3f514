/*
 * Builds the main window around a single MainView, sets the title with the app version and the
 * size limits, and closes itself when the view raises CloseRequested.
 */
using System.Reflection;
using Avalonia.Controls;

namespace RT4DApp;

/// <summary>Окно приложения.</summary>
public sealed class MainWindow : Window
{
    public MainView View { get; }

    public MainWindow()
    {
        View = new MainView();
        Title = "RT4D-Flasher " + RadioCore.ServerClient.AppVersionText;
        Width = 780;
        Height = 680;
        MinWidth = 560;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        try
        {
            var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("icon.png");
            if (stream != null) Icon = new WindowIcon(stream);
        }
        catch { }
        View.CloseRequested += Close;
        Content = View;
    }
}
