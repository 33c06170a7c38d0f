/*
 * Describes binary settings blocks as sections of typed fields at fixed byte offsets, then
 * adjusts, packs and checks them around reads and writes. The All table gives each section an id,
 * a label, a byte count, a read name, a save name and its fields, built through small helpers that
 * fix length, kind and range. After bytes are read, WithCapabilities, WithMenu, WithUserLimits and
 * WithKnownFields each return a new section with fields locked, given options or limits, or
 * filtered, leaving the section passed in as it was. Before a write, Validate checks the decoded
 * values by section id, and WritePayload turns the desired bytes into the buffer to write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace MelvaLia.Usb;

internal static class SettingsCatalog {
    /// <summary>
    /// Every Flag field shares this one array as its options, with id "0" for off and "1" for on;
    /// Validate compares flag values against these same ids.
    /// </summary>
    internal static readonly SettingOption[] Toggle = [new("0", "Выключено"), new("1", "Включено")];

    /// <summary>
    /// Built once when the type is first used, with the Additional sections spread in after
    /// bluetooth. In every section here, no field ends past the third argument: for example, the
    /// last wifi field ends at 1036 + 32 = 1068, exactly that count. Ids such as enabled, host and
    /// password repeat across sections, so every lookup by id is scoped to one section. The system,
    /// system-legacy and product sections give an empty save name, and video and system share one
    /// read name and count.
    /// </summary>
    internal static SettingsSection[] All = [
        new("user", "Устройство и сотрудник", 228, "USBCTRL_ReadUserInformation", "USBCTRL_SaveUserInformation", [
            Text("deviceId", "ID регистратора", 0, 32),
            Text("policeNo", "Номер сотрудника", 32, 32),
            Text("policeName", "Имя сотрудника", 64, 64, "utf16"),
            Text("unitNo", "Номер подразделения", 128, 32),
            Text("unitName", "Название подразделения", 160, 64, "utf16")
        ]),
        new("video", "Видео, запись и фото", 62, "USBCTRL_ReadIPCMenuConfig", "USBCTRL_SaveEncodeInformation", [
            Index("resolution", "Разрешение видео", 31),
            Index("preRecord", "Предзапись", 32),
            Index("postRecord", "Запись после события", 33),
            new SettingField("quality", "Качество видео", 45, 1, "u8", [new("0", "Высокое"), new("1", "Среднее"), new("2", "Низкое")]),
            Index("segment", "Длительность файла", 34),
            Flag("cycle", "Циклическая запись", 35, "u8"),
            Flag("encryption", "Шифрование записи", 49, "u8"),
            Flag("motion", "Детектор движения", 37, "u8"),
            Flag("watermark", "Дата и время в кадре", 40, "u8"),
            Flag("mute", "Запись без звука", 48, "u8"),
            Flag("distortion", "Коррекция искажений", 42, "u8"),
            Flag("eis", "Стабилизация изображения", 41, "u8"),
            new SettingField("codec", "Видеокодек", 36, 1, "u8", [new("0", "H.264"), new("1", "H.265")]),
            Index("photoResolution", "Разрешение фото", 57),
            new SettingField("photoQuality", "Качество фото", 60, 1, "u8", [new("0", "Высокое"), new("1", "Среднее"), new("2", "Низкое")]),
            Index("photoCount", "Серия фотографий", 58),
            Index("photoInterval", "Интервал фотографий", 59),
            Index("photoDelay", "Задержка фотографии", 61)
        ]),
        new("system", "Системное меню", 62, "USBCTRL_ReadIPCMenuConfig", "", [
            new SettingField("infrared", "ИК-подсветка", 19, 1, "u8", [new("0", "Автоматически"), new("1", "Вручную")], ReadOnly: true),
            Flag("gps", "GPS", 16, "u8") with { ReadOnly = true },
            Index("shutdown", "Автовыключение", 5) with { ReadOnly = true },
            Flag("led", "Индикаторы", 3, "u8") with { ReadOnly = true },
            Index("volume", "Громкость", 11) with { ReadOnly = true }
        ]),
        new("wifi", "Wi-Fi и IP-адрес", 1068, "USBCTRL_ReadWifiInformation", "USBCTRL_SaveWifiInformation", [
            Flag("enabled", "Wi-Fi", 0),
            Flag("dhcp", "Получать IP автоматически (DHCP)", 4),
            Text("ip", "IP-адрес", 8, 32, "ipv4"),
            Text("mask", "Маска подсети", 40, 32, "ipv4"),
            Text("gateway", "Шлюз", 72, 32, "ipv4"),
            new SettingField("ap", "Режим Wi-Fi", 872, 4, "i32", [new("0", "Подключение к сети"), new("1", "Точка доступа")]),
            Text("apName", "Имя точки доступа", 876, 64, "utf16"),
            Text("apPassword", "Пароль точки доступа", 940, 32, secret: true),
            Text("ssid", "Имя сети (SSID)", 972, 64, "utf16"),
            Text("password", "Пароль сети", 1036, 32, secret: true)
        ]),
        new("wireless", "Мобильная сеть", 108, "USBCTRL_ReadWirelessInformation", "USBCTRL_SaveWirelessInformation", [
            Flag("enabled", "Мобильная сеть", 0),
            Flag("auto", "Автоматический APN", 4),
            Text("apn", "APN", 8),
            Text("user", "Пользователь", 40),
            Text("password", "Пароль", 72, secret: true),
            Flag("lbs", "Определение положения по сети (LBS)", 104)
        ]),
        new("cms", "CMS / RTSP", 88, "USBCTRL_ReadServerInformation", "USBCTRL_SaveServerInformation", [
            new SettingField("type", "Протокол", 0, 4, "i32", [new("0", "RTSP"), new("2", "CMSV6")]),
            Flag("enabled", "Подключение к серверу", 4),
            Text("prefix", "Префикс ID", 8, 12),
            Text("deviceId", "ID на сервере", 20, 12),
            Text("host", "Адрес сервера", 52),
            Port(84)
        ]),
        new("bluetooth", "Bluetooth", 34, "_USBCTRL_ReadBluetoothConfig@8", "_USBCTRL_SendBluetoothConfig@8", [
            Flag("enabled", "Bluetooth", 0, "u8"),
            Text("name", "Имя Bluetooth", 2)
        ]),
        .. Additional()
    ];

    /// <summary>
    /// Defaults to a 32-byte field of kind "ansi". A positional sixth argument sets secret, as in
    /// the nfcKey call.
    /// </summary>
    private static SettingField Text(string id, string label, int offset, int length = 32, string kind = "ansi", bool secret = false, bool readOnly = false) =>
        new(id, label, offset, length, kind, ReadOnly: readOnly, Secret: secret);

    /// <summary>
    /// Width follows the kind: "u8" gives 1 byte and any other kind 4, so Flag("enabled", ..., 0)
    /// is a 4-byte i32 toggle.
    /// </summary>
    private static SettingField Flag(string id, string label, int offset, string kind = "i32") =>
        new(id, label, offset, kind == "u8" ? 1 : 4, kind, Toggle);

    /// <summary>
    /// A one-byte code with range 0 to 255 and no options of its own. WithMenu adds options for the
    /// ids it knows, and any other Index field keeps only the range.
    /// </summary>
    private static SettingField Index(string id, string label, int offset) =>
        new(id, label, offset, 1, "u8", null, 0, 255);

    /// <summary>
    /// Unlike UShort, the range starts at 1, so a port of 0 falls outside it. Every Port field gets
    /// the id "port".
    /// </summary>
    private static SettingField Port(int offset) =>
        new("port", "Порт", offset, 2, "u16", null, 1, 65535);

    /// <summary>
    /// A four-byte value from 0 to max. The default uint.MaxValue fits because the parameter is a
    /// long.
    /// </summary>
    private static SettingField UInt(string id, string label, int offset, long max = uint.MaxValue) =>
        new(id, label, offset, 4, "u32", null, 0, max);

    private static SettingField UShort(string id, string label, int offset) =>
        new(id, label, offset, 2, "u16", null, 0, ushort.MaxValue);

    /// <summary>
    /// The timezone range from -43200 to 50400 seconds is -12 h to +14 h. The rtmp and gb28181
    /// counts extend one byte past their last field (129 and 323), and those are the bytes
    /// WritePayload sets.
    /// </summary>
    private static SettingsSection[] Additional() => [
        new("system-legacy", "Расширенная система (чтение)", 689, "USBCTRL_ReadSystemInfo", "", [
            Flag("gpsTime", "Синхронизация времени GPS", 0, "i32"),
            new SettingField("timezone", "Часовой пояс, с от UTC", 4, 4, "i32", Min: -43200, Max: 50400),
            UShort("preRecord", "Предзапись, с", 12),
            UShort("postRecord", "Запись после события, с", 78),
            UShort("alarmRecord", "Запись после тревоги, с", 144),
            Index("recordMode", "Режим записи (код)", 210),
            Flag("cycle", "Циклическая запись", 211, "u8"),
            Index("split", "Длительность файла (код)", 212),
            Text("photoSize", "Размер фотографии", 245, 6),
            Index("sensitivity", "Чувствительность камеры", 379),
            Index("infrared", "Режим ИК (код)", 380),
            Flag("gps", "GPS", 381, "u8"),
            Flag("silent", "Скрытая съёмка", 382, "u8"),
            Flag("buzzer", "Звуковые сигналы", 383, "u8"),
            Flag("watermark", "Водяной знак", 384, "u8"),
            Flag("voice", "Активация голосом", 385, "u8"),
            Index("bluetooth", "Режим Bluetooth (код)", 386),
            Flag("eis", "Стабилизация", 387, "u8"),
            Text("serial", "Заводской номер", 388, 16),
            Flag("nfc", "NFC", 420, "u8"),
            Text("nfcKey", "Ключ NFC", 421, 12, "ascii-fixed", true),
            Flag("playback", "Воспроизведение", 433, "u8"),
            Flag("display", "Экран", 434, "u8"),
            Index("gpsSource", "Источник GPS (код)", 435)
        ]),
        new("product", "Информация и прошивка", 167, "USBCTRL_ReadProductInformation", "", [
            Text("serial", "Серийный номер", 0, 12, readOnly: true),
            Text("factory", "Производитель", 20, 8, readOnly: true),
            Text("model", "Модель", 28, 8, readOnly: true),
            Text("software", "Версия прошивки", 70, 32, readOnly: true),
            Text("hardware", "Аппаратная версия", 102, 32, readOnly: true),
            Text("imei", "IMEI", 135, 32, readOnly: true)
        ]),
        new("rtmp", "RTMP", 130, "_USBCTRL_ReadRtmpInfo@8", "USBCTRL_SaveRtmpInformation", [
            Flag("enabled", "RTMP", 0, "u8"),
            Text("url", "Адрес трансляции", 1, 128, "ascii")
        ]),
        new("gb28181", "GB28181", 324, "USBCTRL_ReadGB28181Info", "USBCTRL_SaveGb28181Information", [
            Flag("enabled", "GB28181", 0, "u8"),
            Text("host", "Адрес сервера", 1),
            Port(33),
            Text("serverId", "ID сервера", 35),
            Text("domain", "Домен SIP", 67),
            Text("deviceId", "ID устройства", 99),
            Text("channelId", "ID канала", 131),
            Text("password", "Пароль подключения", 163, secret: true),
            Text("address", "Адрес устройства", 195),
            Text("name", "Имя устройства", 227),
            Text("alarmId", "ID тревог", 259),
            Text("audioId", "ID аудио", 291)
        ]),
        new("ftp", "FTP", 122, "USBCTRL_ReadFtpServerInfo", "USBCTRL_SaveFtpServerInfo", [
            Text("deviceId", "ID устройства", 0, 16),
            Text("host", "Адрес сервера", 16),
            Port(48),
            Text("user", "Пользователь", 50),
            Text("password", "Пароль", 82, secret: true),
            UInt("photoInterval", "Интервал фото, с (0: выключено)", 114),
            UInt("uploadInterval", "Интервал загрузки, с (0: выключено)", 118)
        ]),
        new("hydata", "HY Data", 34, "USBCTRL_ReadHYDataServer", "USBCTRL_SaveHYDataServer", [
            Text("host", "Адрес сервера", 0),
            Port(32)
        ]),
        new("hydiff", "HY Diff", 98, "USBCTRL_ReadHYDiffServer", "USBCTRL_SaveHYDiffServer", [
            Text("host", "Адрес сервера", 64),
            Port(96),
            Text("user", "Пользователь", 0),
            Text("password", "Пароль", 32, secret: true)
        ]),
        new("aes", "Шифрование AES", 36, "USBCTRL_ReadAesInfo", "USBCTRL_SaveAesInfo", [
            Flag("enabled", "Шифрование AES", 0),
            Text("key", "Ключ (32 символа ASCII)", 4, 32, "ascii-fixed", true)
        ]),
        new("jt808", "JT808", 344, "USBCTRL_ReadJT808ServerInfo", "USBCTRL_SaveJT808ServerInfo", [
            Flag("enabled", "JT808", 0),
            new SettingField("transport", "Транспорт", 4, 4, "i32", [new("0", "TCP"), new("1", "UDP")]),
            UInt("heartbeat", "Период связи, с", 8),
            UInt("gpsInterval", "Передача GPS, с", 12),
            Text("host", "Основной сервер", 16),
            Text("backupHost", "Резервный сервер", 48),
            UShort("tcp", "Основной порт TCP", 80),
            UShort("udp", "Основной порт UDP", 82),
            UShort("backupTcp", "Резервный порт TCP", 84),
            UShort("backupUdp", "Резервный порт UDP", 86),
            Text("auth", "Код авторизации", 88, secret: true),
            UShort("city", "Код города", 120),
            UShort("province", "Код провинции", 122),
            new SettingField("plateColor", "Цвет номера (код протокола)", 124, 4, "i32", Max: 255),
            Text("manufacturer", "Производитель", 128),
            Text("phone", "Телефон терминала", 160, 16),
            Text("model", "Модель терминала", 176),
            Text("terminalId", "ID терминала", 208),
            Text("plate", "Номер автомобиля", 240, 16, "utf16"),
            new SettingField("protocol", "Версия протокола (код)", 272, 4, "i32", Max: 255),
            new SettingField("gpsMode", "Режим координат (код)", 276, 4, "i32", Max: 255)
        ])
    ];
    /// <summary>
    /// Packs a 62-byte video buffer into 18 bytes by taking one byte per video field offset, in the
    /// order the video fields are declared (resolution at 31 first, photoDelay at 61 last). The
    /// other 44 bytes are dropped, and any other length throws before indexing.
    /// </summary>
    internal static byte[] EncodeWrite(byte[] menu) { if (menu.Length != 62) { throw new ArgumentException("Неизвестный размер меню записи."); } return new[] { 31, 32, 33, 45, 34, 35, 49, 37, 40, 48, 42, 41, 36, 57, 60, 58, 59, 61 }.Select(offset => menu[offset]).ToArray(); }
    /// <summary>
    /// Video goes through EncodeWrite. Every other section gets a clone, so the caller's array is
    /// untouched, and rtmp then gets byte 129 set to 1 and gb28181 byte 323 set to 3. For those
    /// two, desired needs at least 130 or 324 bytes, or the index throws.
    /// </summary>
    internal static byte[] WritePayload(SettingsSection section, byte[] desired) { if (section.Id == "video") { return EncodeWrite(desired); } var result = (byte[])desired.Clone(); if (section.Id == "rtmp") { result[129] = 1; } if (section.Id == "gb28181") { result[323] = 3; } return result; }
    /// <summary>
    /// Locks fields from a 46-byte table in which any nonzero byte makes fields read-only. Each
    /// listed section has one byte for the whole section and some bytes for single fields. Fields
    /// are only ever switched to read-only, never back, and fields left out of the map, such as
    /// every enabled toggle, keep their state.
    /// </summary>
    internal static SettingsSection WithCapabilities(SettingsSection section, byte[]? unsupported) {
        // The section-wide byte: wifi, for example, checks byte 32, and rtmp, cms and gb28181 all
        // share byte 42. A value of -1 marks sections with no entry, and those come back
        // unchanged.
        var flagOffset = section.Id switch { "video" => 0, "system" => 19, "wireless" => 25, "wifi" => 32, "bluetooth" => 39, "rtmp" or "cms" or "gb28181" => 42, _ => -1 }; if (flagOffset < 0) { return section; }
        // A null table, one of any length other than 46, or a nonzero section byte locks every
        // field in the section.
        if (unsupported is null || unsupported.Length != 46 || unsupported[flagOffset] != 0) { return section with { Fields = section.Fields.Select(field => field with { ReadOnly = true }).ToArray() }; }
        // Per-field bytes, some of them shared. In wifi, byte 38 covers dhcp, ip, mask and gateway
        // together, so unsupported[38] = 1 locks all four, while ssid stays editable if byte 36 is
        // 0. The system section has a section byte but no field map, so it can only be locked as a
        // whole.
        var flags = section.Id switch { "video" => new Dictionary<string, int> { ["resolution"] = 1, ["preRecord"] = 2, ["postRecord"] = 3, ["quality"] = 4, ["segment"] = 5, ["cycle"] = 6, ["encryption"] = 7, ["motion"] = 8, ["mute"] = 9, ["distortion"] = 10, ["eis"] = 11, ["watermark"] = 12, ["codec"] = 13, ["photoResolution"] = 14, ["photoQuality"] = 15, ["photoCount"] = 16, ["photoInterval"] = 17, ["photoDelay"] = 18 }, "wireless" => new Dictionary<string, int> { ["auto"] = 26, ["lbs"] = 27, ["apn"] = 28, ["user"] = 29, ["password"] = 30 }, "wifi" => new Dictionary<string, int> { ["ap"] = 33, ["apName"] = 34, ["apPassword"] = 35, ["ssid"] = 36, ["password"] = 37, ["dhcp"] = 38, ["ip"] = 38, ["mask"] = 38, ["gateway"] = 38 }, "bluetooth" => new Dictionary<string, int> { ["name"] = 40 }, "cms" => new Dictionary<string, int> { ["type"] = 43, ["host"] = 44, ["port"] = 45 }, "rtmp" => new Dictionary<string, int> { ["url"] = 44 }, "gb28181" => new Dictionary<string, int> { ["host"] = 44, ["port"] = 45 }, _ => new Dictionary<string, int>()
        }; return section with { Fields = section.Fields.Select(field => flags.TryGetValue(field.Id, out var flag) && unsupported[flag] != 0 ? field with { ReadOnly = true } : field).ToArray() };
    }
    /// <summary>
    /// Builds option lists from text in a second buffer, where each known id owns a 100-byte slot
    /// from resolution at 0 to shutdown at 900. The menu must reach position + 100 for every
    /// matching field: 800 bytes for video's photoDelay, 1000 for system's shutdown. Otherwise
    /// AsSpan throws.
    /// </summary>
    internal static SettingsSection WithMenu(SettingsSection section, byte[] menu) {
        var positions = new Dictionary<string, int> { ["resolution"] = 0, ["segment"] = 100, ["preRecord"] = 200, ["postRecord"] = 300, ["photoResolution"] = 400, ["photoCount"] = 500, ["photoInterval"] = 600, ["photoDelay"] = 700, ["volume"] = 800, ["shutdown"] = 900 };
        return section with {
            Fields = section.Fields.Select(field => {
                // Fields without a slot pass through unchanged.
                if (!positions.TryGetValue(field.Id, out var position)) { return field; }
                // The text ends at the first zero byte, or runs the full 100 bytes if the slot has
                // none.
                var slice = menu.AsSpan(position, 100); var terminator = slice.IndexOf((byte)0); if (terminator >= 0) { slice = slice[..terminator]; }
                // The UTF-8 decoder is built to throw on invalid bytes, so malformed input falls
                // back to the code page 0 encoding instead of producing replacement characters.
                string text; try { text = new UTF8Encoding(false, true).GetString(slice); } catch (DecoderFallbackException) { text = Encoding.GetEncoding(0).GetString(slice); }
                // Labels are numbered before blanks are filtered, so ids keep their place in the
                // list: "720P;;1080P" gives ids "0" and "2". A trailing ';' only adds a blank
                // label, which is dropped.
                var options = text.Split(';').Select((label, index) => new SettingOption(index.ToString(System.Globalization.CultureInfo.InvariantCulture), label)).Where(option => !string.IsNullOrWhiteSpace(option.Label)).ToArray();
                // A field with no usable labels becomes read-only, and a field already read-only
                // stays so.
                return field with { Options = options, ReadOnly = field.ReadOnly || options.Length == 0 };
            }).ToArray()
        };
    }
    /// <summary>
    /// Reads limits from user bytes 225 to 227, which lie after unitName ends at 224 and inside the
    /// 228-byte block. The user array must therefore hold at least 228 bytes.
    /// </summary>
    internal static SettingsSection WithUserLimits(SettingsSection section, byte[] user) {
        var offsets = new Dictionary<string, int> { ["deviceId"] = 225, ["policeNo"] = 226, ["unitNo"] = 227 };
        // Only values 1 to 31 set Max. For example, user[225] = 16 gives deviceId a Max of 16,
        // while 0 or anything from 32 up leaves the field as declared.
        return section with { Fields = section.Fields.Select(field => offsets.TryGetValue(field.Id, out var offset) && user[offset] is > 0 and < 32 ? field with { Max = user[offset] } : field).ToArray() };
    }
    /// <summary>
    /// Keeps only fields whose bytes are equal in both buffers and marks each kept field read-only;
    /// a field whose bytes differ is dropped. For example, if the buffers differ only at byte 4, a
    /// 4-byte field at offset 4 disappears while one at offset 0 stays. Both buffers must reach the
    /// end of every field.
    /// </summary>
    internal static SettingsSection WithKnownFields(SettingsSection section, byte[] first, byte[] second) =>
        section with {
            Fields = section.Fields.Where(field => first.AsSpan(field.Offset, field.Length).SequenceEqual(second.AsSpan(field.Offset, field.Length)))
                .Select(field => field with { ReadOnly = true }).ToArray()
        };
    /// <summary>
    /// Throws ArgumentException on the first rule a decoded value breaks, and sections without
    /// rules always pass. Values are compared as strings, so flags are checked against "1" and "0".
    /// </summary>
    internal static void Validate(SettingsSection section, byte[] desired) {
        var values = SettingsCodec.Read(desired, section.Fields);
        // With AES on, the key must be exactly 32 characters, so a 31-character key fails. With
        // AES off, any key passes.
        if (section.Id == "aes" && values["enabled"] == "1" && values["key"].Length != 32) { throw new ArgumentException("Для шифрования нужен ключ ровно из 32 символов ASCII."); }
        if (section.Id == "rtmp" && values["enabled"] == "1" && (!Uri.TryCreate(values["url"], UriKind.Absolute, out var rtmp) || rtmp.Scheme is not ("rtmp" or "rtmps") || string.IsNullOrWhiteSpace(rtmp.Host))) { throw new ArgumentException("Укажите полный адрес rtmp:// или rtmps://."); }
        if (section.Id == "user") {
            var encoding = Encoding.GetEncoding(0);
            foreach (var id in new[] { "policeName", "unitName" }) {
                // Each name must fit in 31 bytes of the code page 0 encoding and come back
                // unchanged after an encode and decode. Characters that encoding cannot hold come
                // back altered, so names containing them are rejected.
                if (encoding.GetByteCount(values[id]) > 31 || encoding.GetString(encoding.GetBytes(values[id])) != values[id]) { throw new ArgumentException("Имя не помещается в кодировку регистратора."); }
            }
        }
        if (section.Id == "wifi") {
            foreach (var id in new[] { "ssid", "apName" }) {
                var value = values[id]; var encoding = Encoding.GetEncoding(0);
                // Applies the same 31-byte round-trip rule to both network names, whether Wi-Fi is
                // on or not.
                if (encoding.GetByteCount(value) > 31 || encoding.GetString(encoding.GetBytes(value)) != value) { throw new ArgumentException("Имя Wi-Fi не помещается в кодировку регистратора."); }
            }
            // Enabling Wi-Fi needs a name for the chosen mode: apName when ap is "1" and ssid
            // otherwise, so in client mode a blank apName is accepted.
            if (values["enabled"] == "1" && string.IsNullOrWhiteSpace(values[values["ap"] == "1" ? "apName" : "ssid"])) { throw new ArgumentException("Для включения Wi-Fi укажите имя сети."); }
            // With DHCP off, all three addresses must be non-blank. Their format is not checked
            // here.
            if (values["dhcp"] == "0" && new[] { "ip", "mask", "gateway" }.Any(id => string.IsNullOrWhiteSpace(values[id]))) { throw new ArgumentException("Для статического подключения укажите IP, маску и шлюз."); }
        }
        // Only the CMSV6 type "2" with the server on needs a host and a nonzero port. An enabled
        // RTSP type "0" passes without them.
        if (section.Id == "cms" && values["enabled"] == "1" && values["type"] == "2" && (string.IsNullOrWhiteSpace(values["host"]) || values["port"] == "0")) { throw new ArgumentException("Для CMS укажите адрес сервера и порт."); }
    }

}
