/*
 * Reports progress from background work to the UI and polls for a connected radio. UiProgress
 * drives the view's shared status text and bar, PrefixProgress puts a freshly computed line above
 * each status, and RowProgress writes into one TextBlock row. MassJob keeps the counters of a bulk
 * write under a lock: workers call Done, and Counters or Totals format them. WatchRadio loops
 * until it is cancelled or a radio answers, then completes the pending task source with the result
 * text.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Every update is posted to the UI thread, so worker threads can call it directly.
    /// </summary>
    private sealed class UiProgress : IProgress
    {
        private readonly MainView view;
        public UiProgress(MainView view) => this.view = view;
        public void Status(string text) =>
            Dispatcher.UIThread.Post(() => view.progressText.Text = text);
        public void Bar(int done, int total) =>
            Dispatcher.UIThread.Post(() =>
            {
                view.progress.IsIndeterminate = false;
                // A total of 0 gives 0 instead of dividing by zero; for example, 3 of 12 gives 25.
                view.progress.Value = total > 0 ? done * 100.0 / total : 0;
            });
    }

    private sealed class PrefixProgress : IProgress
    {
        private readonly IProgress inner;
        private readonly Func<string> prefix;
        public PrefixProgress(IProgress inner, Func<string> prefix) { this.inner = inner; this.prefix = prefix; }
        /// <summary>
        /// The prefix delegate runs on every call, so the first line always shows its current
        /// value, such as MassJob.Counters.
        /// </summary>
        public void Status(string text) => inner.Status(prefix() + "\n" + text);
        public void Bar(int done, int total) => inner.Bar(done, total);
    }

    private sealed class MassJob                                                   // Счётчики и ход массового процесса
    {
        private readonly object gate = new();
        public string Last = "";
        public byte[] Master;
        public string Title;
        public int NextId;
        public bool Seq;
        public bool Fw;
        public Dictionary<string, byte[]> Tyt;
        public int ServerId;
        public string ServerName;
        public int N, Written, Same, Failed;
        public Action OnChange;

        /// <summary>
        /// A positive result counts as written, 0 as already current, and a negative one as failed.
        /// With sequential IDs, NextId advances only for a non-failed result that used an ID.
        /// OnChange fires after the lock is released.
        /// </summary>
        public void Done(int result, string text, bool idUsed = true)
        {
            lock (gate)
            {
                N++;
                if (result > 0) Written++; else if (result == 0) Same++; else Failed++;
                if (Seq && result >= 0 && idUsed) NextId++;
                Last = text;
            }
            OnChange?.Invoke();
        }

        public string Counters()
        {
            lock (gate)
                return $"Рация №{N + 1}" + (Seq ? $" получит Radio ID {NextId}" : "") +
                       $".  Записано: {Written}, уже были актуальны: {Same}, ошибок: {Failed}." +
                       (Last != "" ? "\nПредыдущая: " + Last : "");
        }
        public string Totals()
        {
            lock (gate) return $"Раций: {N}. Записано: {Written}, уже были актуальны: {Same}, ошибок: {Failed}.";
        }
    }

    private sealed class RowProgress : IProgress
    {
        private readonly TextBlock row;
        private string status = "";
        public RowProgress(TextBlock row) => this.row = row;
        public void Status(string text)
        {
            // The last status is kept so that Bar can append a percentage to it.
            status = text;
            Dispatcher.UIThread.Post(() => row.Text = status);
        }
        public void Bar(int done, int total)
        {
            // Uses integer percent, so 7 of 20 shows 35%; a non-positive total is ignored.
            if (total <= 0) return;
            string s = $"{status}  {done * 100 / total}%";
            Dispatcher.UIThread.Post(() => row.Text = s);
        }
    }

    // Каждые 4 секунды: сначала TYT по USB, потом выбранный порт – текущая модель первой, затем остальные.
    private async Task WatchRadio(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                await Task.Delay(4000, stop);
                await PortFree();
                // TYT is checked over USB before any serial port is probed; a hit ends the loop.
                if (await Task.Run(TytRadio.Detect) != TytRadio.Usb.None && !stop.IsCancellationRequested)
                {
                    radioWarning = null;
                    radioSeen = AnalogRadio.TitleOf("tyt");
                    UpdateStatus();
                    // The result is "Проверить рацию" if the current model is already TYT,
                    // otherwise "нашлась:" plus the kind.
                    pending?.TrySetResult(IsTyt ? "Проверить рацию" : "нашлась:tyt");
                    return;
                }
                string port = SelectedPort;
                if (port == null) continue;
                // The current kind is tried first, then every other model once.
                foreach (string k in new[] { kind }.Concat(AnalogRadio.Models.Select(m => m.Kind).Where(x => x != kind)))
                {
                    if (stop.IsCancellationRequested) return;
                    // TYT models are skipped here because the USB check above already covered
                    // them.
                    if (k.StartsWith("tyt")) continue;
                    AnalogRadio r = AnalogRadio.ByKind(k);
                    // DM32 and the analog models use their own ping; any other kind falls back to
                    // Rt4d.Ping.
                    bool found = await Task.Run(() => k == "dm32" ? Dm32.Ping(port) : r != null ? r.Ping(port) : Rt4d.Ping(port, 1));
                    if (found && !stop.IsCancellationRequested)
                    {
                        polledAnalog = r != null || k == "dm32";
                        radioWarning = null;
                        radioSeen = AnalogRadio.TitleOf(k);
                        UpdateStatus();
                        pending?.TrySetResult(k == kind ? "Проверить рацию" : "нашлась:" + k);
                        return;
                    }
                }
                // If nothing answered, radioSeen is cleared, and the status is refreshed only when
                // it was previously set.
                if (radioSeen != null && !stop.IsCancellationRequested)
                {
                    radioSeen = null;
                    UpdateStatus();
                }
            }
        }
        catch (TaskCanceledException)
        {
        }
    }
}
