using System.Diagnostics;
using System.IO.Ports;

namespace RadioCore;

/// <summary>Аналоговый канал: имя в кодплаге, имя на экране рации ("" – рация имён не показывает), частоты в МГц.</summary>
public sealed class AChannel
{
    public string Name = "";
    public string Shown = "";
    public double Rx, Tx;
    public bool Narrow;
}

/// <summary>Кабель программирования: COM-порт 9600 8N1.</summary>
public sealed class Link : IDisposable
{
    private readonly SerialPort p;

    public Link(string port)
    {
        p = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
        p.Open();
    }

    // псевдотерминал (эмулятор) не знает DTR/RTS: «Inappropriate ioctl for device» – не помеха
    public void Lines(bool dtr, bool rts)
    {
        try { p.DtrEnable = dtr; } catch (IOException) { }
        try { p.RtsEnable = rts; } catch (IOException) { }
    }

    public void Write(byte[] data) => p.Write(data, 0, data.Length);

    // выбросить всё, что рация успела прислать
    public void Drain()
    {
        Thread.Sleep(20);
        while (ReadByte(1) >= 0) { }
    }

    /// <summary>n байт за ms миллисекунд или null.</summary>
    public byte[]? ReadExact(int n, int ms)
    {
        var r = new byte[n];
        var sw = Stopwatch.StartNew();
        for (int got = 0; got < n;)
        {
            int left = ms - (int)sw.ElapsedMilliseconds;
            if (left <= 0) return null;
            p.ReadTimeout = left;
            try { got += p.Read(r, got, n - got); }
            catch (TimeoutException) { return null; }
        }
        return r;
    }

    /// <summary>Следующий байт или -1 через ms миллисекунд тишины.</summary>
    public int ReadByte(int ms)
    {
        p.ReadTimeout = Math.Max(1, ms);
        try { return p.ReadByte(); }
        catch (TimeoutException) { return -1; }
    }

    public void Dispose() => p.Dispose();
}

/// <summary>
/// Аналоговая рация на кабеле: вход в режим программирования, чтение образа памяти,
/// запись каналов и сверка записанного. Каждая модель – свой протокол и своя карта памяти.
/// </summary>
public abstract class AnalogRadio
{
    public static readonly (string Kind, string Title)[] Models =
    [
        ("rt4d", "Radtel RT-4D"), ("uv82", "Baofeng UV-82"), ("t6", "Turbosky T6"),
        ("dm32", "Baofeng DM-32UV"), ("tyt", "TYT MD-UV390"), ("tyt9600", "TYT MD-9600"),
    ];

    public static AnalogRadio? ByKind(string kind) => kind switch
    {
        "t6" => new T6(),
        "uv82" => new Uv82(),
        _ => null,
    };

    public static string TitleOf(string kind) => Models.FirstOrDefault(m => m.Kind == kind).Title ?? kind;

    /// <summary>Пробует остальные аналоговые модели; отозвавшуюся читает. (null, null) – никто не ответил.</summary>
    public static (AnalogRadio?, byte[]?) Detect(string port, IProgress ui, Func<bool> cancel, string kind)
    {
        foreach (var (k, title) in Models)
        {
            Check(cancel);
            if (k == kind || ByKind(k) is not { } r) continue;
            ui.Status($"Пробую {title}…");
            if (r.Ping(port))
                return (r, r.Read(port, ui, cancel, true));
        }
        return (null, null);
    }

    public abstract string Model { get; }
    public abstract string Kind { get; }
    public abstract int Capacity { get; }
    /// <summary>Хранит ли рация байт по этому адресу (остальные читаются как придётся и не сверяются).</summary>
    protected virtual bool Stored(int addr) => true;
    /// <summary>Состояния линий кабеля (dtr, rts), пробуются по очереди при входе в программирование.</summary>
    protected abstract (bool dtr, bool rts)[] Lines { get; }
    /// <summary>Диапазоны адресов [от, до), которые программа записывает.</summary>
    public abstract (int, int)[] Written { get; }
    /// <summary>Диапазоны, сверяемые после записи (только хранимые байты).</summary>
    public abstract (int, int)[] Verified { get; }
    protected abstract bool Enter(Link l, bool quick);
    protected abstract byte[] ReadAll(Link l, IProgress ui, Func<bool> cancel);
    protected abstract void WriteChannels(Link l, byte[] img, IProgress ui, Func<bool> cancel);
    public abstract List<AChannel> Plan(List<AChannel> all, List<string> notes);
    public abstract byte[] Apply(byte[] img, List<AChannel> plan);
    public abstract List<AChannel> Channels(byte[] img);

    private Func<bool>? stop;   // «Отмена» текущей операции – для Enter

    /// <summary>Читает образ памяти. afterPing – рацию только что нашёл опрос (Ping), и она ещё в режиме программирования.</summary>
    public byte[] Read(string port, IProgress ui, Func<bool> cancel, bool afterPing)
    {
        // рация выходит из режима программирования через секунду тишины
        if (afterPing) Thread.Sleep(1200);
        return Session(port, cancel, false, l => ReadAll(l, ui, cancel));
    }

    /// <summary>Отвечает ли рация этой модели на порту – быстро и без исключений.</summary>
    public bool Ping(string port)
    {
        try { return Session(port, () => false, true, _ => true); }
        catch (Exception) { return false; }
    }

    /// <summary>Записывает образ, читает рацию заново и сверяет хранимые байты диапазонов Verified.</summary>
    public void WriteAndVerify(string port, byte[] want, IProgress ui, Func<bool> cancel)
    {
        Session(port, cancel, false, l => { WriteChannels(l, want, ui, cancel); return true; });
        ui.Status($"Читаю {Model} для проверки…");
        var got = Read(port, ui, cancel, true);
        foreach (var (from, to) in Verified)
            for (int a = from; a < to; a++)
                if (Stored(a) && got[a] != want[a])
                    throw new FlashException($"Проверка после записи не сошлась: по адресу 0x{a:X3} записано {want[a]:X2}, в рации {got[a]:X2}. Запишите ещё раз.");
    }

    // открывает порт, входит в режим программирования при каждом состоянии линий по очереди
    private T Session<T>(string port, Func<bool> cancel, bool quick, Func<Link, T> work)
    {
        stop = cancel;
        try
        {
            using var l = new Link(port);
            foreach (var (dtr, rts) in Lines)
            {
                Check(cancel);
                l.Lines(dtr, rts);
                if (Enter(l, quick))
                    return work(l);
            }
            Check(cancel);
            throw new FlashException($"{Model} не ответила на вход в режим программирования (порт {port}).");
        }
        finally { stop = null; }
    }

    protected bool Stop() => stop?.Invoke() == true;

    // дешёвые рации теряют байты на полной скорости – по байту с паузой
    protected static void SendSlow(Link l, byte[] data)
    {
        foreach (byte b in data)
        {
            l.Write([b]);
            Thread.Sleep(1);
        }
    }

    /// <summary>Ждёт подтверждения 0x06; эхо посланного (бывает у кабелей) пропускает.</summary>
    protected static bool WaitAck(Link l, byte[] sent, int ms)
    {
        int b = l.ReadByte(ms);
        if (b >= 0 && b != 0x06 && b == sent[0])
        {
            var echo = l.ReadExact(sent.Length - 1, ms);
            if (echo == null || !echo.AsSpan().SequenceEqual(sent.AsSpan(1)))
                return false;
            b = l.ReadByte(ms);
        }
        return b == 0x06;
    }

    /// <summary>Приветствие режима программирования до 0x06: одна попытка с quick, иначе четыре.</summary>
    protected bool Greet(Link l, byte[] greeting, bool quick)
    {
        bool ok = false;
        for (int i = 0; i < (quick ? 1 : 4) && !ok && !Stop(); i++)
        {
            l.Drain();
            SendSlow(l, greeting);
            ok = WaitAck(l, greeting, 400);
        }
        return ok;
    }

    protected static void Check(Func<bool> cancel)
    {
        if (cancel()) throw new FlashException("отменено");
    }

    protected static byte[]? Resource(string name)
    {
        using var s = typeof(AnalogRadio).Assembly.GetManifestResourceStream(name);
        if (s == null) return null;
        var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>Частота в 4 байтах двоично-десятичного кода, младшие разряды первыми, единица – 10 Гц.</summary>
    protected static byte[] Lbcd(double mhz)
    {
        long v = (long)Math.Round(mhz * 100000);
        var r = new byte[4];
        for (int i = 0; i < 4; i++, v /= 100)
            r[i] = (byte)((v % 100 / 10) << 4 | v % 10);
        return r;
    }

    protected static double UnLbcd(byte[] img, int o)
    {
        long v = 0;
        for (int i = 3; i >= 0; i--)
            v = v * 100 + (img[o + i] >> 4) * 10 + (img[o + i] & 15);
        return v / 100000.0;
    }
}
