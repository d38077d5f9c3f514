using System;

namespace RadioCore
{
    // Данные проверки кодплага (dir/codeplug.json). Отдельно от ServerStatus: тот ещё
    // содержит разбор обновлений (version.json) и остаётся в SharedCore для других платформ.
    public sealed class CodeplugInfo
    {
        /// <summary>
        /// Used as the fallback title when Name is null or empty, so a codeplug without a name is
        /// still labelled by its number.
        /// </summary>
        public int Version;         // номер версии кодплага
        public string Name;         // название кодплага в TYT
        public string Notes;        // заметки версии
        public string Date;         // дата выпуска
        public string Sha256;       // sha256 файла кодплага
        public string Format;       // формат кодплага у 25+: tytESxxxx/DM-32UVx (100 байт на канал)
        public string Fingerprint;  // отпечаток идентификации памяти рации (**USER_CH?), вместо серийника

        // Подпись версии для текста: название кодплага из TYT, иначе просто номер.
        public string Title => !string.IsNullOrEmpty(Name) ? Name : $"версия {Version}";
    }
}
