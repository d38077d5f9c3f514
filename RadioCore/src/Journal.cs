using System.Text;

namespace RadioCore;

/// <summary>
/// Журнал работы: CSV-файл в папке данных, по строке на каждую запись;
/// та же запись отправляется на сервер.
/// </summary>
public static class Journal
{
    private static readonly object gate = new();

    public static string FilePath => Path.Combine(AppPaths.DataDir, "журнал.csv");

    public static void Write(int id, string name, string what, string result, string details)
    {
        lock (gate)      // с нескольких устройств запись может идти одновременно
            WriteLocked(id, name, what, result, details);
    }

    private static void WriteLocked(int id, string name, string what, string result, string details)
    {
        string Clean(string s) => (s ?? "").Replace(';', ',').Replace('\n', ' ').Replace('\r', ' ');
        try
        {
            bool first = !File.Exists(FilePath);
            using var w = new StreamWriter(FilePath, true, new UTF8Encoding(true));   // BOM – чтобы Excel понимал кодировку
            if (first)
                w.WriteLine("Время;RadioID;Что делали;Имя;Итог;Подробности;Компьютер");
            w.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss};{(id > 0 ? id.ToString() : "")};{Clean(what)};{Clean(name)};{Clean(result)};{Clean(details)};{Environment.MachineName}");
        }
        catch { /* журнал – не помеха работе */ }

        ServerClient.PostLog(id, name, what, result, details);
    }
}
