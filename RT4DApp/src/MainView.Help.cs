using Avalonia.Controls;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    // Текст неудавшегося шага для человека: свои ошибки – как есть, прочие – с пояснением
    static string Explain(Exception e) => e switch
    {
        FlashException or DfuException => e.Message,
        OperationCanceledException => "отменено",
        UnauthorizedAccessException => "порт занят другой программой или нет прав: " + e.Message,
        TimeoutException => "рация не ответила вовремя",
        IOException => "ошибка связи: " + e.Message,
        System.Net.Http.HttpRequestException => "нет связи с сервером: " + e.Message,
        _ => e.Message,
    };

    // Справка: как подключить выбранную рацию и где журнал и копии
    string HelpText() =>
        (IsTyt
            ? $"{KindTitle} подключается к компьютеру прямо по USB-кабелю программирования TYT, кабель внизу окна не нужен. Включите рацию обычным способом – программа сама её увидит."
            : $"{KindTitle}: вставьте кабель программирования в компьютер и в рацию до упора, выберите его внизу окна и включите рацию обычным способом.")
        + "\n\nПеред каждой записью программа сохраняет копию памяти рации. Журнал работы и копии лежат в папке данных:\n"
        + AppPaths.DataDir + "\n• журнал – " + Path.GetFileName(Journal.FilePath) + "\n• копии памяти – папка «бэкапы»";
}
