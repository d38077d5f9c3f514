using System;
using System.Collections.Generic;

namespace RadioCore
{
    // Обновление приложения (version.json: min/escape пара + app.sha256).
    public sealed class AppUpdate
    {
        public Version Version;      // полный номер актуальной версии
        public string Notes;         // notes актуальной версии
        public string File;          // имя файла установщика из описания обновления
        public string Sha256;        // sha256 установщика (эталон проверки)
        public long Size;            // размер установщика, байты
        public bool Mandatory;       // версия старше min (или --force) — без «отложить»
    }

    // Состояние «рации на сервере», общее для платформ и без привязки к UI.
    // HTTP-query, таблица exit-кодов и разбор server-radio.json остаются в SharedCore.*
    public sealed class ServerStatus
    {
        /// <summary>
        /// Has no initializer, unlike RadioName and CodeplugState, so it stays null until set.
        /// </summary>
        public string State; // ok, nocode, unknown, revoked, limit, ratelimit, error; у запроса доступа – pending, approved, rejected
        public string Error;
        public string User;
        /// <summary>
        /// Null when there is no update to offer; check before reading its fields.
        /// </summary>
        public AppUpdate App;       // обновление приложения, если есть более новое
        public bool AppUpdateBad;    // в описании обновления нет версии, файла или настоящего sha256 — не качать
        public CodeplugInfo Codeplug; // текущий кодплаг в радио (проверка, dir/codeplug.json)
        public int RadioId;         // device_id активной рации (0, если не опознана)
        public string CodeplugLatest;
        /// <summary>
        /// Starts as an empty list, never null, so callers can enumerate past versions without a
        /// null check.
        /// </summary>
        public List<CodeplugInfo> History = new List<CodeplugInfo>();
        public string RadioName = "";  // имя активной рации (name_current первой из active)
        // Актуальность кодплага. Пусто = не можем ответить
        // (нет свежего stats) → нейтрально. Связь идёт, пока ответ /status втягивает, так что
        // устаревший свежим не назовём: свежесть — отдельный бит.
        public string CodeplugState = ""; // ok | old | none
        /// <summary>
        /// Checksum fields start as empty strings rather than null, so they can be compared before
        /// the server fills them.
        /// </summary>
        public string Tyt390Sha = "", Tyt390LatSha = "", Tyt9600Sha = "", TytKeysSha = "";
        public string Dm32Sha = "", Dm32Name = "";
        public int TytProfile;      // TYT-профиль активной рации по kind (0 — не TYT)
    }
}
