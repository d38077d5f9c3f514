/*
 * Decides and performs the next step for an RT-4D that has been inspected over the cable.
 * ShowRadio compares its firmware and codeplug fingerprint with the bundled firmware and the
 * master codeplug, then offers a firmware update, a codeplug write, or nothing. UpdateRadio does
 * the work: an optional flash, then an optional codeplug write with a Radio ID and name taken from
 * the server, the radio or the user. Each long step stops the cable timer and journals its
 * outcome, and both methods set waitNext when the user asks for the next radio.
 */
using Avalonia.Controls;
using RadioCore;

namespace RT4DApp;

public sealed partial class MainView : UserControl
{
    // Что в рации против прошивки программы и кодплага, и следующий шаг
    async Task ShowRadio(Rt4d.RadioState st)
    {
        // A radio in boot mode can only be flashed. force makes UpdateRadio flash without the
        // version check, and the codeplug follows only when a master exists.
        if (st.Boot)
        {
            if (await Ask("Рация в режиме обновления прошивки", "Рация включена в режиме обновления – программа может записать в неё прошивку V" + bundledVersion + ".",
                    "Обновить прошивку", "Назад") == "Обновить прошивку")
                await UpdateRadio(st, force: true, MasterCodeplugPath() != null);
            return;
        }
        string master = MasterCodeplugPath();
        string fp = master != null ? Rt4d.Fingerprint(ReadMaster(master)) : null;
        // Firmware counts as old when bundled firmware exists and its version differs, or when the
        // radio lacks the new layout, whatever firmware is bundled.
        bool fwOld = (mcuPath != null && st.Version != bundledVersion) || !st.NewLayout;
        string text = "Прошивка: V" + st.Version + (mcuPath == null ? "" : st.Version == bundledVersion ? " – как в программе." : $", в программе V{bundledVersion}.")
            + (st.NewLayout ? "" : " Кодплаг этой версии на неё не ляжет.")
            + "\n" + (st.RadioId > 0 ? $"Radio ID {st.RadioId}" : "Radio ID не записан") + (st.Name != "" ? $", имя «{st.Name}»." : ".")
            + "\nКодплаг: " + (st.Fingerprint == null ? "в рации нет." : st.Fingerprint == fp ? $"«{MasterTitle(master)}» – уже в рации." : "в рации другой.");
        // With the old layout but no bundled firmware, this branch is skipped. The codeplug branch
        // below also needs NewLayout, so such a radio ends in the final dialog.
        if (fwOld && mcuPath != null)
        {
            string a = await Ask("Нужно обновить прошивку", text + "\n\nПрограмма обновит прошивку" + (master != null ? ", затем запишет кодплаг." : "."),
                "Обновить прошивку", "Назад");
            if (a == "Обновить прошивку") await UpdateRadio(st, force: false, master != null);
            return;
        }
        // A codeplug is offered when a master exists, the layout fits and the fingerprints differ;
        // a radio with no fingerprint (null) also differs.
        if (master != null && st.NewLayout && st.Fingerprint != fp)
        {
            if (await Ask("Записать кодплаг «" + MasterTitle(master) + "»", text, "Записать кодплаг", "Назад") == "Записать кодплаг")
                await UpdateRadio(st, force: false, writeCodeplug: true);
            return;
        }
        string r = await Ask("Рация проверена", text + (master == null ? "\n\nКодплага в программе пока нет – о доступе сообщит администратор." : "\n\nЗаписывать ничего не нужно."),
            "Готово", "Следующая рация");
        if (r == "Следующая рация") waitNext = true;
    }

    /// <summary>
    /// A codeplug downloaded from the server shows its server title; any other path shows its file
    /// name.
    /// </summary>
    static string MasterTitle(string master) =>
        master == ServerClient.CodeplugFile && ServerClient.Local != null ? ServerClient.Local.Title : Path.GetFileName(master);

    // Прошивка (когда нужно или просят), затем с writeCodeplug – кодплаг программы с Radio ID и именем
    async Task UpdateRadio(Rt4d.RadioState cur, bool force, bool writeCodeplug)
    {
        string port = SelectedPort, fail = null, done = "";
        var t0 = DateTime.Now;
        // The conditions match ShowRadio's fwOld, plus force for radios already in boot mode.
        if (force || (mcuPath != null && cur.Version != bundledVersion) || !cur.NewLayout)
        {
            if (mcuPath == null)
            {
                await Ask("Прошивки нет", "Прошивки в комплекте нет – переустановите программу.", "Назад");
                return;
            }
            if (await Ask("Переведите рацию в режим обновления",
                    $"Программа запишет прошивку V{bundledVersion}" + (dmrPath != null ? " и DMR-модуль" : "") + ".\n\n" +
                    "1. Выключите рацию. Кабель не вынимайте.\n2. Зажмите PTT и, не отпуская, включите рацию – экран останется тёмным, загорится светодиод.\n3. Отпустите PTT и нажмите «Дальше».",
                    "Дальше", "Назад") != "Дальше") return;
            // after is assigned only if the flash returns. It is read below only when fail is
            // null.
            Rt4d.RadioState after = null;
            cableTimer.Stop();
            try
            {
                await Busy("Обновляю прошивку…", "Не отключайте и не выключайте рацию – в конце она перезагрузится сама.",
                    (ui, c) => after = Rt4d.UpdateFirmware(port, mcuPath, dmrPath, uniPath, ui, c));
            }
            catch (Exception e) { fail = Explain(e); }
            finally { cableTimer.Start(); }
            Journal.Write(cur.RadioId, cur.Name ?? "", "RT-4D: прошивка", fail == null ? "OK" : "ОШИБКА",
                fail ?? $"{(int)(DateTime.Now - t0).TotalSeconds} с; V{cur.Version ?? "?"} → V{after.Version}");
            if (fail != null)
            {
                await Ask("Прошивка не записана", fail + "\n\nВыключите рацию, снова включите её в режиме обновления и нажмите «Обновить прошивку».", "Назад");
                return;
            }
            // If the new firmware reports no Radio ID but the old state had one, the old ID and
            // name are carried over so the codeplug step can reuse them.
            if (after.RadioId <= 0 && cur.RadioId > 0) { after.RadioId = cur.RadioId; after.Name = cur.Name; }
            cur = after;
            done = $"Прошивка V{cur.Version} записана.";
        }
        if (writeCodeplug)
        {
            string master = MasterCodeplugPath();
            // This is checked on the state after any flash, so a flash that did not bring the new
            // layout stops the flow here.
            if (!cur.NewLayout)
            {
                await Ask("Сначала прошивка", "В рации старая прошивка – кодплаг этой версии на неё не ляжет. Нажмите «Обновить прошивку».", "Назад");
                return;
            }
            // The server's ID and name take priority over the radio's. An out-of-range ID makes
            // AskRadioId ask the user, and a return of 0 abandons the write.
            int id = server?.RadioId > 0 ? server.RadioId : cur.RadioId;
            string name = !string.IsNullOrEmpty(server?.RadioName) ? server.RadioName : cur.Name ?? "";
            if (id <= 0 || id >= 16776416)
            {
                id = await AskRadioId();
                if (id == 0) return;
            }
            t0 = DateTime.Now;
            cableTimer.Stop();
            try
            {
                // The master file is read inside the worker, at the moment of writing.
                await Busy("Записываю кодплаг…", $"«{MasterTitle(master)}», Radio ID {id}. Не отключайте рацию – запись и проверка около минуты.",
                    (ui, c) => Rt4d.WriteCodeplug(port, ReadMaster(master), id, name, ui, c));
            }
            catch (Exception e) { fail = Explain(e); }
            finally { cableTimer.Start(); }
            int secs = (int)(DateTime.Now - t0).TotalSeconds;
            Journal.Write(id, name, "RT-4D: кодплаг", fail == null ? "OK" : "ОШИБКА", fail ?? $"{secs} с; кодплаг «{MasterTitle(master)}»");
            if (fail != null)
            {
                await Ask("Не получилось записать", fail + "\n\nВыключите и включите рацию и нажмите «Проверить рацию» снова. Копия прежней памяти рации – в папке «бэкапы».", "Назад");
                return;
            }
            // done collects the messages of both steps, one per line, for the final dialog.
            done += (done != "" ? "\n" : "") + $"Radio ID {id}" + (name != "" ? $", имя «{name}»" : "") + $", кодплаг «{MasterTitle(master)}» записан за {secs} с – проверено.";
        }

        Inputs(CanUnplug());
        var fin = await Ask("Готово", done, "Готово", "Следующая рация");
        Inputs();
        if (fin == "Готово") Close();
        else waitNext = true;
    }
}
