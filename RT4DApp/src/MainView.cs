using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using RadioCore;
using System.Linq;

namespace RT4DApp;

// Одно окно во всю ширину/высоту экрана. Весь поток действий — один async-цикл;
// пользователь отвечает кнопкой, асинхронно, пока цикл ждёт pending.Task.
public sealed partial class MainView : UserControl
{
    private readonly TextBlock serverText;
    private readonly StackPanel statusRows;
    private readonly Button uv82SettingsButton;
    private readonly Border uv82SettingsPanel;
    private readonly TextBlock cardTitle, cardText;
    private readonly StackPanel inputs;
    private readonly ProgressBar progress;
    private readonly TextBlock progressText;
    private readonly WrapPanel buttons;
    private readonly TextBlock errorText;
    private readonly ComboBox cableBox;             // список ЭТИХ USB: «Серийный — COM»
    private readonly TextBlock cableProblem;        // что не так с выбранным кабелем
    private readonly Button driverButton;           // одна кнопка сама качает/ставит драйвер
    private readonly Border cableBar;
    private readonly DispatcherTimer cableTimer;
    private TaskCompletionSource<string>? pending;
    /// <summary>
    /// This is written on the UI thread and read by the job on a thread-pool thread through the
    /// lambda given to work.
    /// </summary>
    private volatile bool cancelRequested;          // нажал «Отмена» во время долгого шага
    private ServerStatus? server;
    private bool offline;                 // «Пропустить обновления» — ничего в сеть не ходить
    private bool updateNotificationShown; // новую версию RT4D-Flasher показали в этом запуске
    private bool autoChecked;             // уже сделали авто-проверку прошивок
    private bool waitNext;                // нажали «Следующая рация»: ждём, пока эту рацию отключат
    private string? radioWarning;         // предупреждение о рации в строке состояния
    private string? headerIntent;         // выбор шапки: «Массовая запись» / «сменили рацию»
    private string? tytFirmware;          // версия соединённой TYT — попадёт в отчёт о проблеме
    private string? tytModel;             // модель соединённой TYT (MD-UV380/MD-UV390/MD9600)
    private string? radioSeen;            // с какой рацией аналоговый сеанс (заметка в отчёте)
    private readonly Button massButton;
    private readonly ComboBox radioBox;
    private readonly TextBlock subtitle;
    private readonly bool kindChosen;     // рацию уже выбирали в прошлый раз (сохранена в настройках)
    private string kind;                  // rt4d | uv82 | t6 | dm32 | tyt | tyt9600
    // Пути прошивок этого связанного запуска: выбрали по «Установить по пути» — ими и шьём.
    private string? mcuPath, dmrPath, uniPath;
    private string? bundledVersion;       // версия встроенной копии прошивки
    private bool plainButtons;            // следующий Ask не акцентирует первую кнопку
    private Task? portWork;               // отменённая опрашивать не дали: библиотека держит порт, пока не кончит сама
    private const string Green = "#16A34A";
    private const string Yellow = "#D97706";
    private const string Red = "#DC2626";
    private const string Gray = "#9CA3AF";
    private string? lastPort;
    private bool noCodeChosen;
    private bool polledAnalog;
    private bool statusReady;
    private string? dm32Firmware;
    private string? dm32Date;

    /// <summary>
    /// Both header controls are switched together, so neither the radio choice nor batch writing
    /// can interrupt a step that is running.
    /// </summary>
    private void HeaderButtons(bool on) => massButton.IsEnabled = radioBox.IsEnabled = on;

    // Аналоговая рация выбранного вида (T6 или UV-82), иначе null: от модели зависят
    // и каталог, и окна ввода, и записываемые поля, и скорости.
    private AnalogRadio Analog => AnalogRadio.ByKind(kind);
    private string KindTitle => AnalogRadio.TitleOf(kind);   // название выбранной рации: Radtel RT-4D / Baofeng UV-82 / …
    private bool IsTyt => kind is "tyt" or "tyt9600";        // обе — TYT MD-UV390 / MD-9600: шаги те же, кодплаг разный

    // Закрыть окно; вне окна — предусмотренный на такой случай выход процесса
    public event Action? CloseRequested;
    private void Close()
    {
        // When a host has subscribed, the view only asks it to close, and App.Exit is not called.
        if (CloseRequested != null) { CloseRequested.Invoke(); return; }
        App.Exit?.Invoke();
    }

    public MainView()
    {
        serverText = new TextBlock { FontSize = 13, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
        statusRows = new StackPanel { Spacing = 4 };
        uv82SettingsButton = new Button { Content = "Показать настройки UV-82", IsVisible = false };
        cardTitle = new TextBlock { FontSize = 22, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
        cardText = new TextBlock { FontSize = 15, TextWrapping = TextWrapping.Wrap, LineHeight = 22 };
        inputs = new StackPanel { Spacing = 8 };
        progress = new ProgressBar { Height = 10, Minimum = 0, Maximum = 100, IsVisible = false };
        progressText = new TextBlock { FontSize = 13, Foreground = Brushes.DimGray, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        buttons = new WrapPanel { Orientation = Orientation.Horizontal };
        errorText = new TextBlock { FontSize = 14, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, IsVisible = false };
        cableBox = new ComboBox { MinWidth = 320 };
        cableProblem = new TextBlock
        {
            FontSize = 13, Foreground = Brushes.Firebrick, TextWrapping = TextWrapping.Wrap
        };
        driverButton = new Button { Content = "Установить драйвер кабеля", IsVisible = false };
        cableTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        massButton = new Button { Content = "Массовая запись", IsEnabled = false };
        radioBox = new ComboBox { IsEnabled = false };
        subtitle = new TextBlock
        {
            FontSize = 12, Foreground = new SolidColorBrush(Color.Parse("#C7D2FE"))
        };
        // This is read before the default is applied. A missing key means the user has never
        // picked a radio, and kind then starts as "rt4d".
        kindChosen = Settings.Get("radio", null) != null;     // ключ есть и если рацию сменили выбором
        kind = Settings.Get("radio", "rt4d")!;
        Background = new SolidColorBrush(Color.Parse("#F3F4F6"));
        var title = new StackPanel
        {
            Spacing = 2,
            Children =
            {
                new TextBlock { Text = "RT4D-Flasher", FontSize = 20, FontWeight = FontWeight.Bold, Foreground = Brushes.White },
                subtitle
            }
        };
        massButton.Foreground = Brushes.White;
        massButton.Background = new SolidColorBrush(Color.Parse("#2F4FB0"));
        massButton.BorderBrush = new SolidColorBrush(Color.Parse("#C7D2FE"));
        massButton.BorderThickness = new Thickness(1);
        massButton.Padding = new Thickness(14, 6);
        massButton.HorizontalAlignment = HorizontalAlignment.Right;
        massButton.VerticalAlignment = VerticalAlignment.Center;
        // The intent is recorded before the pending answer is resolved. That lets the flow tell a
        // header click from a card button with the same label, even when nothing is waiting at
        // that moment.
        massButton.Click += (_, _) => { headerIntent = "Массовая запись"; pending?.TrySetResult("Массовая запись"); };
        radioBox.ItemsSource = AnalogRadio.Models.Select(m => m.Title).ToList();
        // FindIndex returns -1 for a stored kind that is not in Models, and the list then falls
        // back to the first entry.
        radioBox.SelectedIndex = Math.Max(0, Array.FindIndex(AnalogRadio.Models, m => m.Kind == kind));
        radioBox.VerticalAlignment = VerticalAlignment.Center;
        radioBox.Margin = new Thickness(0, 0, 10, 0);
        radioBox.MinWidth = 170;
        radioBox.SelectionChanged += (_, _) =>
        {
            // A cleared selection (-1) is treated as the first model and does not throw.
            string picked = AnalogRadio.Models[Math.Max(0, radioBox.SelectedIndex)].Kind;
            // A selection that matches the current kind does nothing, so resetting the list to the
            // active radio does not restart the flow.
            if (picked == kind) return;
            SetKind(picked); autoChecked = false;
            headerIntent = "сменили рацию"; pending?.TrySetResult("сменили рацию");
        };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        Grid.SetColumn(radioBox, 1); Grid.SetColumn(massButton, 2);
        header.Children.Add(title);
        header.Children.Add(radioBox);
        header.Children.Add(massButton);
        SetKind(kind);  // текст заметки «не подключено» зависит от выбранной рации; само событие запустится ниже
        var headerBar = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#1E3A8A")),
            Padding = new Thickness(18, 12),
            Child = header
        };
        uv82SettingsPanel = Card(BuildUv82SettingsTable());
        uv82SettingsPanel.IsVisible = false;
        uv82SettingsButton.Margin = new Thickness(0, 6, 0, 0);
        uv82SettingsButton.Click += (_, _) =>
        {
            uv82SettingsPanel.IsVisible = !uv82SettingsPanel.IsVisible;
            uv82SettingsButton.Content = uv82SettingsPanel.IsVisible ? "Скрыть настройки UV-82" : "Показать настройки UV-82";
        };
        var statusPanel = new StackPanel { Spacing = 6, Children = { serverText, statusRows, uv82SettingsButton, uv82SettingsPanel } };

        var cardPanel = new StackPanel
        {
            Spacing = 12,
            Children = { cardTitle, cardText, inputs, progress, progressText, errorText, buttons }
        };

        cableBox.SelectionChanged += (_, _) => ShowCableProblem();
        driverButton.Click += async (_, _) => await InstallDriver();
        var refreshButton = new Button { Content = "Обновить список" };
        refreshButton.Click += (_, _) => RefreshCables();

        cableBar = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10), Margin = new Thickness(14, 0, 14, 14),
            Child = new StackPanel
            {
                Spacing = 6,
                Children =
                {
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 8,
                        Children =
                        {
                            // По центру, не по нижнему краю: иначе при длинном
                            // «Кабель:» комбобокс ниже него и «уезжает» вниз
                            new TextBlock { Text = "Кабель:", VerticalAlignment = VerticalAlignment.Center, FontWeight = FontWeight.SemiBold },
                            cableBox, refreshButton
                        }
                    },
                    cableProblem, driverButton
                }
            }
        };
        // пока порт не в работе, наблюдаем за кабелем сам
        cableTimer.Tick += (_, _) => RefreshCables();

        var body = new DockPanel();
        DockPanel.SetDock(headerBar, Dock.Top); DockPanel.SetDock(cableBar, Dock.Bottom);
        body.Children.Add(headerBar); body.Children.Add(cableBar);
        body.Children.Add(new ScrollViewer
        {
            Content = new StackPanel { Margin = new Thickness(14), Spacing = 12, Children = { Card(statusPanel), Card(cardPanel) } }
        });
        Content = body;

        // Сценарий запускается один раз, при первом показе
        bool started = false;
        // AttachedToVisualTree fires again every time the view is re-attached. The flag keeps the
        // flow to a single run.
        AttachedToVisualTree += async (_, _) => { if (started) return; started = true; await RunSafe(); };
    }

    private static Border Card(Control child) => new()
    {
        Background = Brushes.White,
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(18),
        Child = child,
        // едва заметная тень: карточки читаются как поверхности, а не линии
        BoxShadow = BoxShadows.Parse("0 1 3 0 #22000000")
    };

    // Внутренний взгляд — по полям, не по тексту
    public string ProgressText => progressText.Text!;
    public string CardTitle => cardTitle.Text!;
    /// <summary>
    /// The error text is added only while it is visible, so an error that has been cleared does not
    /// linger in what outside code reads.
    /// </summary>
    public string CardText => (cardText.Text ?? "") + (errorText.IsVisible ? "\n" + errorText.Text : "");
    public string[] ButtonLabels => buttons.Children.OfType<Button>()
        .Select(b => b.Content?.ToString()!).ToArray();
    public bool Waiting => pending != null && !pending.Task.IsCompleted;

    // Нажал пользователь — или взгляд по ссылкам, идущий тем же путём
    public void Press(string label) => pending?.TrySetResult(label);

    // Ввод пользователя — тот же взгляд: поля не обязаны смотреть по клавишам
    public void TypeInto(int index, string text)
    {
        var boxes = inputs.Children.OfType<TextBox>().ToList();
        // An index beyond the current input boxes is ignored, not treated as an error.
        if (index < boxes.Count) boxes[index].Text = text;
    }

    // На один шаг вперёд
    public Task<string> Ask(string title, string text, params string[] labels)
    {
        // The flag is read and cleared at once, so it affects exactly one Ask, even when that Ask
        // ends with an exception or is replaced.
        bool plain = plainButtons; plainButtons = false;   // действует только на этот Ask
        // прежний ждать отменяется, ставший неизвестным после ошибки, не «Далее»
        pending?.TrySetCanceled();
        pending = new TaskCompletionSource<string>();
        cardTitle.Text = title;
        cardText.Text = text;
        cardText.IsVisible = !string.IsNullOrEmpty(text);
        progress.IsVisible = progressText.IsVisible = false;
        errorText.IsVisible = false;
        buttons.Children.Clear();
        for (int i = 0; i < labels.Length; ++i)
        {
            // A '~' prefix makes a small grey text button and '+' forces the accent. The prefix is
            // removed before display, and the result the caller gets holds the label without it.
            bool quiet = labels[i].StartsWith('~'), accent = labels[i].StartsWith('+');
            string label = labels[i].TrimStart('~', '+');
            var b = quiet
                ? new Button { Content = label, Margin = new Thickness(0, 0, 10, 6), Padding = new Thickness(4, 9), FontSize = 12,
                               Background = Brushes.Transparent, BorderThickness = new Thickness(0), Foreground = Brushes.Gray }
                : new Button { Content = label, Margin = new Thickness(0, 0, 10, 6), Padding = new Thickness(18, 9), FontSize = 15 };
            // кнопка обхода потерянного кабеля стоит первой, но не главная: главный шаг — переключить кабель
            if (accent || (i == 0 && !plain && !quiet)) b.Classes.Add("accent");
            b.Click += (_, _) => pending!.TrySetResult(label);
            buttons.Children.Add(b);
        }
        return pending.Task;
    }

    private void Inputs(params Control[] controls)
    {
        inputs.Children.Clear();
        foreach (var c in controls) inputs.Children.Add(c);
        // With no controls the input area is hidden, so it takes no space on the card.
        inputs.IsVisible = controls.Length > 0;
    }

    private void Error(string text)
    {
        errorText.Text = text;
        // Passing an empty string clears and hides the error line.
        errorText.IsVisible = !string.IsNullOrEmpty(text);
    }

    // Освобождает порт от отменённой опрашивать — иначе следующая операция
    // сожжётся в «порт уже открыт»
    private async Task PortFree()
    {
        if (portWork == null) return;
        // Whatever the abandoned job ended with no longer matters to anyone, so any exception is
        // dropped. The only goal is to be sure it has finished.
        try { await portWork; } catch { }
        portWork = null;
    }

    // Долгий шаг без кнопок и ввода; весь ввод ждёт, пока он не кончится
    // work получает функцию «Отмена»; сам опрашивает её после каждого
    // блока/ответа — «Отмена» вмешается в операцию, а не после неё.
    // search: на отмена процесс поиска ещё идёт (сканирует COM-порты в фоне),
    // библиотека держит его, и следующий SerialPort.Open падает:
    // порт занят. Дожидаемся завершения задачи (вместе с таймаутом
    // ~8 с), до данных вообще ответ не доходит. Обычные операции (прошивка,
    // считывание) отменяются сразу — на них задержки не нужно.
    private async Task Busy(string title, string text, Action<IProgress, Func<bool>> work,
                            bool cancellable = true, bool search = false)
    {
        // This must come before the new step starts. Otherwise a search that was cancelled could
        // still hold the port while this work tries to open it.
        await PortFree();
        // With no labels the step shows no buttons at all. The returned task is not needed because
        // abort reads pending directly.
        Ask(title, text, cancellable ? new[] { "Отмена" } : Array.Empty<string>());
        // нажатие «Отмена» во время долгого шага только поднимает флаг
        var abort = pending!.Task;
        cancelRequested = false;
        // Only a real button press finishes this task normally and raises the flag. When a later
        // Ask replaces it, the task is cancelled instead, which must not count as "Cancel", so any
        // status other than RanToCompletion is ignored.
        abort.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) cancelRequested = true; });
        // кнопки этого шага не акцентятся — время ответа может быть долгим
        foreach (var b in buttons.Children.OfType<Button>()) b.Classes.Remove("accent");
        progress.IsVisible = true; progress.IsIndeterminate = true;
        progressText.IsVisible = true; progressText.Text = "";
        var ui = new UiProgress(this);
        // Работает в фоне, без захвата UI
        var job = Task.Run(() => work(ui, () => cancelRequested));
        // Побеждает то, что раньше; проигравший отбрасывается
        if (search && await Task.WhenAny(job, abort) != job)
        {
            // Библиотека ещё держит порт — с ней работу никто не ждал
            portWork = job;
            progress.IsIndeterminate = false;
            // The caller sees a cancelled search as a FlashException, while the scan may still be
            // running in portWork.
            throw new FlashException("отменено");
        }
        // An exception thrown inside work is raised here again, and the progress bar stays
        // indeterminate.
        await job;
        progress.IsIndeterminate = false;
    }

    // Строка статуса: цветная точка и текст
    private void StatusRow(string color, string text)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        var dot = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(Color.Parse(color)),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 8, 0)
        };
        var label = new TextBlock { Text = text, FontSize = 14, TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(label, 1);
        grid.Children.Add(dot);
        grid.Children.Add(label);
        statusRows.Children.Add(grid);
    }
}
