using System.Reflection;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using RadioCore;
using RT4DApp;

[assembly: AvaloniaTestApplication(typeof(RT4D.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RT4D.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>A fresh data folder (RADIO_DATA_DIR) and stub state folder for one test.</summary>
public sealed class Sandbox : IDisposable
{
    public readonly string Data, State;

    public Sandbox(string? server = null)
    {
        string root = Path.Combine(Path.GetTempPath(), "rt4d-test-" + Guid.NewGuid().ToString("N")[..8]);
        Data = Path.Combine(root, "data");
        State = Path.Combine(root, "state");
        Directory.CreateDirectory(Data);
        Directory.CreateDirectory(State);
        Environment.SetEnvironmentVariable("RADIO_DATA_DIR", Data);
        Environment.SetEnvironmentVariable("RADIO_STUB_DIR", State);
        Environment.SetEnvironmentVariable("RADIO_PORT", null);
        File.WriteAllText(Path.Combine(Data, "settings.ini"), "server=" + (server ?? "http://127.0.0.1:9") + "\n");
        // Settings keeps what it read: a new folder needs a fresh read
        typeof(Settings).GetField("cache", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RADIO_PORT", null);
        try { Directory.Delete(Path.GetDirectoryName(Data)!, true); } catch { }
    }
}

/// <summary>Drives the program's window as a person would: waits for cards and presses buttons.</summary>
public static class Ui
{
    public static MainView Open()
    {
        // the window's flow is an endless async void: under xunit's context the test would wait for it
        var keep = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        try
        {
            var w = new MainWindow();
            w.Show();
            return w.View;
        }
        finally { SynchronizationContext.SetSynchronizationContext(keep); }
    }

    public static void WaitFor(Func<bool> cond, int seconds = 30, Func<string>? what = null)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        while (!cond())
        {
            if (DateTime.Now > until)
                throw new TimeoutException("не дождался: " + what?.Invoke());
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>Waits for a card whose title contains title and that waits for an answer.</summary>
    public static void Card(this MainView v, string title, int seconds = 30) =>
        WaitFor(() => v.Waiting && v.CardTitle.Contains(title) && v.ButtonLabels.Length > 0, seconds,
            () => $"«{title}», на экране «{v.CardTitle}»: {v.CardText} [{string.Join(", ", v.ButtonLabels)}]");

    /// <summary>Waits for the card, then presses the button.</summary>
    public static void Answer(this MainView v, string title, string label, int seconds = 30)
    {
        v.Card(title, seconds);
        Assert.Contains(label, v.ButtonLabels);
        v.Press(label);
        Dispatcher.UIThread.RunJobs();
    }
}

/// <summary>Progress that nobody looks at.</summary>
public sealed class NoUi : RadioCore.IProgress { public void Status(string text) { } public void Bar(int done, int total) { } }

/// <summary>The repository's stubs folder, found upward from the test output.</summary>
public static class Stubs
{
    public static readonly string Dir = Up(AppContext.BaseDirectory);
    static string Up(string d) => Directory.Exists(Path.Combine(d, "stubs")) ? Path.Combine(d, "stubs") : Up(Path.GetDirectoryName(d)!);

    /// <summary>A file the server stand-in hands out (stubs/files).</summary>
    public static string Served(string name) => Path.Combine(Dir, "files", name);
}
