using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;

namespace RT4DApp;

/// <summary>Приложение Avalonia: тема Fluent и главное окно.</summary>
public sealed class App : Application
{
    // Выход процесса, когда окна нет (MainView.Close)
    public static Action? Exit;

    public override void Initialize() => Styles.Add(new FluentTheme());

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Exit = () => desktop.Shutdown();
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
