/*
 * Finds serial cables and COM ports, identifies the USB-serial chip from vendor and product IDs,
 * explains why a cable can't be used, and installs bundled drivers. Discover picks a source in
 * order: an injected Platform delegate, the RADIO_PORT list, then the scan for the current OS. A
 * scan that throws becomes a single portless Cable carrying the error. Identify matches IDs
 * against the Known table and is shared by the scans, DriverFolder and Best. InstallDrivers
 * installs the folders found by DriverFolder under one elevation prompt.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace RadioCore;

/// <summary>
/// Один найденный кабель или COM-порт.
/// </summary>
public sealed class Cable
{
    public string? Port;           // COM3 / /dev/ttyUSB0; null – драйвер не подключён
    public string? Chip;           // "CH340" / "USB-serial" / "COM-порт"
    public string? Vid, Pid;
    public string? Description;
    public string? Problem;        // почему кабелем нельзя пользоваться
    public bool NeedsDriver;       // можно поставить драйвер прямо из программы

    /// <summary>
    /// Ports labelled as a generic COM port or Bluetooth are flagged as possibly not the radio
    /// cable. A cable without a port shows only its chip label.
    /// </summary>
    public override string ToString() =>
        Port != null
            ? Chip is "COM-порт" or "Bluetooth"
                ? $"{Port} – {Description} (не кабель рации?)"
                : $"{Port} ({Chip})"
            : $"{Chip} – нет порта";
}

/// <summary>
/// По тому, как кабель появляется в системе, определяем чипсет,
/// проблемы с драйвером и ставим драйвер прямо из программы (с согласия на права админа).
/// </summary>
public static class Cables
{
    /// <summary>VID:PID → (чип, папка драйвера)</summary>
    private static readonly (string vid, string[] pids, string chip, string folder)[] Known =
    [
        ("1A86", ["7523", "5523", "7522", "E523"],                          "CH340",         "ch340"),
        ("1A86", ["55D2", "55D3", "55D4", "55D5", "55D6", "55D8"],          "CH9102/CH343",  "ch9102"),
        ("4348", ["5523"],                                                   "CH340",         "ch340"),
        ("10C4", ["EA60", "EA63", "EA70", "EA71", "EA7A", "EA7B"], "CP210x", "cp210x"),
        ("067B", ["2303", "2304"],                                           "PL2303",        "pl2303-3"),
        ("067B", ["23A3", "23B3", "23C3", "23D3", "2320", "2321", "2322", "2323"],
                                                                             "PL2303",        "pl2303-5"),
        ("0403", ["6001", "6010", "6011", "6014", "6015"],                   "FTDI",          "ftdi"),
    ];

    /// <summary>
    /// The VID must equal a row's VID, ignoring case. The PID is upper-cased first, so 'ea60' finds
    /// a row listing 'EA60'. A null VID or PID never matches, and the first matching row wins.
    /// </summary>
    public static (string? chip, string? folder) Identify(string? vid, string? pid)
    {
        foreach (var k in Known)
            if (k.vid.Equals(vid, StringComparison.OrdinalIgnoreCase) &&
                k.pids.Contains(pid?.ToUpperInvariant()))
                return (k.chip, k.folder);
        return (null, null);
    }

    /// <summary>Подмена сканирования устройств</summary>
    public static Func<List<Cable>>? Platform;

    public static List<Cable> Discover()
    {
        // An injected delegate replaces all scanning, including the RADIO_PORT check.
        if (Platform != null)
            return Platform();
        string? env = Environment.GetEnvironmentVariable("RADIO_PORT");
        // RADIO_PORT holds semicolon-separated port names. For example, 'COM5;COM7' gives two
        // emulated cables with no IDs and no Problem.
        if (!string.IsNullOrEmpty(env))
            return env.Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => new Cable { Port = p, Chip = "эмулятор", Description = p }).ToList();
        try
        {
            // Exceptions from the OS scans are caught below and turned into one portless cable
            // whose Problem holds the message.
            if (OperatingSystem.IsWindows())
                return DiscoverWindows();
            if (OperatingSystem.IsMacOS())
                return DiscoverMac();
            return DiscoverLinux();
        }
        catch (Exception ex)
        {
            return [new Cable { Chip = "?", Problem = $"не удалось получить список устройств: {ex.Message}" }];
        }
    }

    [SupportedOSPlatform("windows")]
    private static List<Cable> DiscoverWindows()
    {
        var result = new List<Cable>();
        // The first query returns USB devices and devices whose ID starts with FTDIBUS, together
        // with each device's error code.
        using (var s = new ManagementObjectSearcher(
                   "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE " +
                   @"PNPDeviceID LIKE 'USB\\VID_%' OR PNPDeviceID LIKE 'FTDIBUS%'"))
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ManagementObject m in s.Get())
            {
                string id = (string)(m["PNPDeviceID"] ?? ""), name = (string)(m["Name"] ?? "");
                int errorCode = Convert.ToInt32(m["ConfigManagerErrorCode"] ?? 0);
                // VID and PID are taken from the PnP ID. For example, USB\VID_1A86&PID_7523\…
                // gives 1A86 and 7523, and the '+' alternative accepts VID_xxxx+PID_xxxx. Devices
                // without such IDs are skipped.
                var hw = Regex.Match(id, @"VID_([0-9A-F]{4})[&+]PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
                if (!hw.Success)
                    continue;
                var (chip, folder) = Identify(hw.Groups[1].Value, hw.Groups[2].Value);
                var port = Regex.Match(name, @"\((COM\d+)\)");
                // Unknown chips are kept only when they already own a COM port. A port already
                // added is dropped, so each port is listed once across both queries.
                if (chip == null && !port.Success)
                    continue;
                if (port.Success && !seen.Add(port.Groups[1].Value))
                    continue;
                if (chip == "FTDI" && !port.Success && errorCode == 0)
                    continue;   // FTDI без порта и без ошибки – не отдельный кабель
                var c = new Cable
                {
                    Port = port.Success ? port.Groups[1].Value : null,
                    Chip = chip ?? "USB-serial", Vid = hw.Groups[1].Value.ToUpperInvariant(),
                    Pid = hw.Groups[2].Value.ToUpperInvariant(), Description = name
                };
                // Order matters here. A known chip with no port and any nonzero code lands in this
                // first branch, so the PL2303 message below is only reached when a port exists.
                // NeedsDriver is set only when Identify found a bundled driver folder for the
                // chip.
                if (errorCode == 28 || errorCode == 1 || (chip != null && c.Port == null && errorCode != 0))
                {
                    c.Problem = $"для кабеля {c.Chip} не установлен драйвер";
                    c.NeedsDriver = folder != null;
                }
                else if (errorCode == 10 && chip == "PL2303")
                {
                    c.Problem =
                        "кабель на поддельном или устаревшем чипе PL2303 – Windows его не запускает. " +
                        "Возьмите другой кабель (лучше на CH340 или CP2102)";
                }
                else if (errorCode is 10 or 31 or 39)
                {
                    c.Problem = $"драйвер кабеля {c.Chip} не запустился (код {errorCode})";
                    c.NeedsDriver = folder != null;
                }
                else if (errorCode == 22)
                    c.Problem = "кабель отключён в Диспетчере устройств";
                result.Add(c);
            }

            // оставшиеся COM-порты (в том числе Bluetooth)
            var names = new Dictionary<string, (string name, string id)>(StringComparer.OrdinalIgnoreCase);
            using (var q = new ManagementObjectSearcher(
                       "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'"))
                foreach (ManagementObject m in q.Get())
                {
                    string name = (string)(m["Name"] ?? "");
                    var p = Regex.Match(name, @"\((COM\d+)\)");
                    if (p.Success)
                        names[p.Groups[1].Value] = (name, (string)(m["PNPDeviceID"] ?? ""));
                }
            // Ports reported by the serial API but not claimed by the first query become generic
            // entries, and a PnP ID starting with BTHENUM marks them as Bluetooth. A port with no
            // entry in names leaves pnp at its default, so the description falls back to the port
            // name.
            foreach (string p in System.IO.Ports.SerialPort.GetPortNames().Distinct())
            {
                if (!seen.Add(p))
                    continue;
                names.TryGetValue(p, out var pnp);
                bool bt = (pnp.id ?? "").StartsWith("BTHENUM", StringComparison.OrdinalIgnoreCase);
                result.Add(new Cable
                {
                    Port = p, Chip = bt ? "Bluetooth" : "COM-порт",
                    Description = pnp.name ?? p
                });
            }
        }
        return result;
    }

    /// <summary>Папка с подходящим драйвером, если он есть в поставке (Resources/drivers/&lt;имя&gt;-*)</summary>
    public static string? DriverFolder(string driversRoot, Cable c)
    {
        // Only the cable's IDs are used. Emulated, plain COM and Bluetooth entries have no IDs and
        // get null.
        var (_, folder) = Identify(c.Vid, c.Pid);
        if (folder == null || !Directory.Exists(driversRoot))
            return null;
        string prefix = folder switch   // «pl2303-3» → «pl2303-3.…», «…-5» не подходит
        {
            "pl2303-3" => "pl2303-3.", "pl2303-5" => "pl2303-5.", _ => folder + "-"
        };
        // Among subfolders with the prefix, the name that sorts last as a string is returned. For
        // example, with ch340-1.9 and ch340-2.0 the second wins.
        return Directory.GetDirectories(driversRoot)
            .Where(d => Path.GetFileName(d).StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(d => d).LastOrDefault();
    }

    /// <summary>Несколько драйверов – ОДНО окно с запросом прав (делать несколько – «шквал» запросов)</summary>
    public static (bool ok, string message) InstallDrivers(string exePath, IEnumerable<string?> folders)
    {
        // пути вставляются в командную строку – символы, которые cmd раскрывает в кавычках, не допускаем
        var list = folders.Where(d => d != null && !d.Contains('"') && !d.Contains('%')).Distinct().ToList();
        // An empty input, or one whose every entry was filtered out, is reported as having no
        // matching driver.
        if (list.Count == 0)
            return (false, "в комплекте нет подходящего драйвера");
        // Windows versions before 10 get the older pnputil switches. Each folder becomes one
        // pnputil call over its .inf files, and the calls are joined with &. As a result, one cmd
        // run behind one elevation prompt covers them all, and later calls run even when earlier
        // ones fail.
        bool oldWindows = Environment.OSVersion.Version.Major < 10;
        string cmd = string.Join(" & ", list.Select(d =>
            oldWindows ? $"pnputil -i -a \"{d}\\*.inf\"" : $"pnputil /add-driver \"{d}\\*.inf\" /subdirs /install"));
        // The runas verb needs shell execution and asks for administrator rights.
        var psi = new ProcessStartInfo("cmd.exe", "/c " + cmd)
        { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
        try

        {
            using var p = Process.Start(psi)!;
            // The wait is capped at 120 000 ms. A timeout is reported as a failure without waiting
            // further.
            if (!p.WaitForExit(120_000))
                return (false, "установка драйвера не закончилась за 2 минуты");
            // 259 – подходящего устройства сейчас нет (драйвер добавлен), 3010 – нужна перезагрузка
            return p.ExitCode is 0 or 259 or 3010 ? (true, "драйвер установлен")
                : (false, $"драйвер не установлен (pnputil: код {p.ExitCode})");
        }
        catch (Win32Exception)
        {
            // Declining the elevation prompt makes Process.Start throw Win32Exception, which is
            // reported as a cancelled install.
            return (false, "установка отменена – нужно разрешить изменения (кнопка «Да»)");
        }
    }

    private static List<Cable> DiscoverMac()
    {
        var result = new List<Cable>();

        // Lists /dev/cu.* devices, drops Bluetooth, console, wireless and headset nodes by name,
        // and guesses the chip from the node name. For example, a name containing wchusbserial
        // gets the first chip label, and cu.usbserial… stays USB-serial until the ioreg pass
        // below.
        foreach (string p in Directory.GetFiles("/dev", "cu.*")
                     .Where(p => !Regex.IsMatch(p, "Bluetooth|debug-console|wlan|AirPods|BLTH", RegexOptions.IgnoreCase)))
        {
            string name = Path.GetFileName(p);
            string chip = name.Contains("wchusbserial") ? "CH340"
                : name.Contains("SLAB") ? "CP210x"
                : name.Contains("PL2303") ? "PL2303"
                : name.StartsWith("cu.usbserial") ? "USB-serial"
                : name.StartsWith("cu.usbmodem") ? "USB-modem" : "порт";
            result.Add(new Cable { Port = p, Chip = chip, Description = name });
        }

        // USB-кабели без драйвера – устройство есть, порта нет
        try
        {
            // Output is read to the end before waiting, and the wait is capped at 5000 ms.
            var psi = new ProcessStartInfo("/usr/sbin/ioreg", "-p IOUSB -l -w 0")
            { RedirectStandardOutput = true, UseShellExecute = false };
            using var proc = Process.Start(psi)!;
            string ioreg = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit(5000);
            // в узле ioreg idProduct идёт перед idVendor
            foreach (Match m in Regex.Matches(ioreg,
                         "\"idProduct\" = (\\d+)[\\s\\S]{0,2000}?\"idVendor\" = (\\d+)"))
            {
                // ioreg prints the IDs in decimal, so 29987 and 6790 become 7523 and 1A86. The
                // lazy match pairs each idProduct with the next idVendor within 2000 characters.
                string pid = int.Parse(m.Groups[1].Value).ToString("X4"), vid = int.Parse(m.Groups[2].Value).ToString("X4");
                var (chip, _) = Identify(vid, pid);
                if (chip == null)
                    continue;
                // If any entry already has this chip or the generic USB-serial label, the device
                // is taken to have its port. Every generic entry is then renamed to this chip and
                // nothing is added. Otherwise a portless entry explains why no port appeared.
                if (result.Any(c => c.Chip == chip || c.Chip == "USB-serial"))
                {
                    foreach (var c in result.Where(c => c.Chip == "USB-serial"))
                        c.Chip = chip;      // порт уже есть – уточняем название чипа
                    continue;
                }
                result.Add(new Cable
                {
                    Chip = chip, Vid = vid, Pid = pid,
                    Problem = chip switch
                    {
                        "CP210x" => "для кабеля CP210x нужен драйвер Silicon Labs: silabs.com → «CP210x VCP Mac OSX Driver»",
                        "PL2303" => "для кабеля PL2303 нужен драйвер Prolific (приложение «PL2303 Serial» в App Store)",
                        "FTDI" => "macOS не видит порт FTDI – переподключите кабель; если не помогло, драйвер FTDI VCP с ftdichip.com",
                        _ => $"macOS не создала порт для кабеля {chip} – переподключите кабель в другой USB-разъём"
                    }
                });
            }
        }
        catch { /* ioreg не запустился – ограничимся списком портов */ }
        return result;
    }

    private static List<Cable> DiscoverLinux()
    {
        var result = new List<Cable>();
        // Only ttyUSB* and ttyACM* nodes are scanned, sorted by path.
        foreach (string p in Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*"))
                     .OrderBy(x => x))
        {
            // идентификатор кабеля – в sysfs, ищем idVendor вверх от /sys/class/tty/*/device
            string? vid = null, pid = null;
            try
            {
                // обе ссылки (класс tty и device) раскрываем, иначе родители – не те, что у устройства
                var tty = new DirectoryInfo(Path.Combine("/sys/class/tty", Path.GetFileName(p)));
                var link = new DirectoryInfo(Path.Combine(tty.ResolveLinkTarget(true)?.FullName ?? tty.FullName, "device"));
                var dev = link.ResolveLinkTarget(true) as DirectoryInfo ?? link;
                // Climbs from the resolved device folder until an ancestor holds idVendor. IDs are
                // trimmed and upper-cased, e.g. 1a86 becomes 1A86.
                while (dev != null && vid == null)
                {
                    if (File.Exists(Path.Combine(dev.FullName, "idVendor")))
                    {
                        vid = File.ReadAllText(Path.Combine(dev.FullName, "idVendor")).Trim().ToUpperInvariant();
                        pid = File.ReadAllText(Path.Combine(dev.FullName, "idProduct")).Trim().ToUpperInvariant();
                    }
                    dev = dev.Parent;
                }
            }
            catch { }
            // Any sysfs failure leaves the IDs null, and the port is still listed with the generic
            // USB-serial label.
            result.Add(new Cable
            {
                Port = p, Chip = Identify(vid, pid).chip ?? "USB-serial", Vid = vid, Pid = pid, Description = p
            });
        }
        return result;
    }

    /// <summary>Предпочитаем кабели рации; не-кабельные COM-порты используем только если иного нет</summary>
    public static Cable? Best(List<Cable> list)
        => list.FirstOrDefault(c => c.Port != null && c.Problem == null && Identify(c.Vid, c.Pid).chip != null)
           ?? list.FirstOrDefault(c => c.Port != null && c.Problem == null && c.Chip is not ("COM-порт" or "Bluetooth"));
}
