/*
 * Self-checks the USB settings code and reports the result through the exit code. Main calls
 * SettingsChecks.Run, which runs five check methods and then its own codec checks. The checks
 * build small byte snapshots by hand and feed them to SettingsCodec, SettingsCatalog,
 * SettingsEditor and VendorLogging. They then compare exact bytes, option lists and read-only
 * flags. Require, Reject and FailsIo turn a wrong result, an accepted bad edit or a missing
 * IOException into an InvalidOperationException, which stops the run at the first failure.
 */
using System.Runtime.InteropServices;

namespace MelvaLia.Usb;

static class Program
{
    static int Main()
    {
        // Any exception thrown by a check ends up here, not just the InvalidOperationException
        // from Require, so unexpected crashes also yield exit code 1.
        try
        {
            SettingsChecks.Run();
            Console.WriteLine("Проверки настроек USB пройдены.");
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine("Проверка настроек USB не пройдена: " + error.Message);
            return 1;
        }
    }
}

static class SettingsChecks
{
    public static void Run()
    {
        CheckEditor();
        CheckCatalog();
        CheckMenuEncoding();
        CheckExports();
        CheckNativeLogging();
        // A 28-byte layout whose fields leave gaps at bytes 0–1, 10–11, 14–15, 17–19 and 24–27.
        // These gaps let the later checks prove that Apply touches only declared fields.
        var fields = new[]
        {
            new SettingField("name", "Имя", 2, 8, "utf16", null),
            new SettingField("port", "Порт", 12, 2, "u16", null, 1, 65535),
            new SettingField("flag", "Режим", 16, 1, "u8", new[] { new SettingOption("0", "Нет"), new SettingOption("1", "Да") }),
            new SettingField("fixed", "Версия", 20, 4, "ascii", null, ReadOnly: true)
        };
        // Every byte starts as 0xCC so untouched bytes can be told apart later; the name field is
        // then zeroed so the UTF-16 text has zero bytes after it.
        var original = Enumerable.Repeat((byte)0xCC, 28).ToArray();
        Array.Clear(original, 2, 8);
        System.Text.Encoding.ASCII.GetBytes("1.0\0").CopyTo(original, 20);
        System.Text.Encoding.Unicode.GetBytes("Имя").CopyTo(original, 2);
        original[12] = 0xD0;
        original[13] = 0x19;
        // 7 matches neither option of the flag field, so it stands for a current value the option
        // list does not know.
        original[16] = 7;
        var values = SettingsCodec.Read(original, fields);
        Require(values.GetValueOrDefault("name") == "Имя" && values["port"] == "6608", "Поля не прочитаны по смещениям и кодировкам.");
        var changed = SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["name"] = "А", ["port"] = "1234", ["flag"] = "1" });
        // Port 1234 = 0x04D2 must be stored low byte first (D2 04). "А" takes bytes 2–3 only, so
        // bytes 4–9 left over from "Имя" must be zeroed.
        Require(changed[12] == 0xD2 && changed[13] == 0x04 && changed[16] == 1 && changed[4] == 0 && changed[9] == 0, "Изменения не записаны или хвост строки не очищен.");
        // Apply must return a new array: the original keeps 0xD0, and gap bytes 0 and 10 and
        // trailing byte 27 keep their 0xCC filler.
        Require(original[12] == 0xD0 && changed[0] == 0xCC && changed[10] == 0xCC && changed[27] == 0xCC, "Снимок или неизвестные поля изменены.");
        // Four UTF-16 characters would fill all 8 bytes of the name field, and this must raise
        // ArgumentException.
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["name"] = "1234" }));
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["port"] = "65536" }));
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["port"] = "-1" }));
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["flag"] = "2" }));
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["fixed"] = "bad" }));
        // Unknown keys, read-only fields, out-of-range numbers, values outside the option list and
        // embedded NUL characters must all be refused, not skipped.
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["missing"] = "bad" }));
        Reject(() => SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["name"] = "a\0b" }));
        // Submitting the unknown current flag value 7 unchanged must give back a snapshot equal
        // byte for byte to the original.
        Require(SettingsCodec.Apply(original, fields, new Dictionary<string, string> { ["flag"] = "7" }).AsSpan().SequenceEqual(original), "Неизвестное текущее значение было испорчено.");
    }

    static void CheckNativeLogging()
    {
        // A fresh GUID-named directory keeps runs apart and lets the finally block remove exactly
        // what was created.
        var directory = Path.Combine(Path.GetTempPath(), "melvalia-log-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try
        {
            const string path = "ULOG.INI";
            File.WriteAllText(Path.Combine(directory, path), "[CONFIG]\nLevel=1\n");
            // With Level=1 EnsureDisabled must fail with IOException; with Level=2147483647 and
            // CRLF line endings it must return normally.
            FailsIo(() => VendorLogging.EnsureDisabled(directory));
            File.WriteAllText(Path.Combine(directory, path), "[CONFIG]\r\nLevel=2147483647\r\n");
            VendorLogging.EnsureDisabled(directory);
        }
        finally
        {
            // Directory.Delete is not recursive, so this cleanup only succeeds while ULOG.INI is
            // the sole entry.
            File.Delete(Path.Combine(directory, "ULOG.INI"));
            Directory.Delete(directory);
        }
    }

    static void CheckExports()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "libusbctrl.dll");
        // The export check runs only in a 32-bit process with the DLL beside the executable;
        // otherwise it passes silently.
        if (nint.Size != 4 || !File.Exists(path))
        {
            return;
        }
        var module = NativeLibrary.Load(path);
        try
        {
            // Both read and write entry points of every catalog section are checked; sections with
            // an empty function name are skipped.
            var names = SettingsCatalog.All.SelectMany(section => new[] { section.ReadFunction, section.WriteFunction }).Where(name => name.Length > 0);
            foreach (var name in names)
            {
                Require(NativeLibrary.TryGetExport(module, name, out _), $"В поставляемой DLL отсутствует {name}.");
            }
        }
        finally
        {
            // Freed in finally so a failed Require does not leave the library loaded.
            NativeLibrary.Free(module);
        }
    }

    static void CheckCatalog()
    {
        // Input byte i holds the value i, so each expected byte is the read-structure offset that
        // EncodeWrite copies into that output position.
        Require(SettingsCatalog.EncodeWrite(Enumerable.Range(0, 62).Select(value => (byte)value).ToArray()).AsSpan().SequenceEqual(new byte[] { 31, 32, 33, 45, 34, 35, 49, 37, 40, 48, 42, 41, 36, 57, 60, 58, 59, 61 }), "Формат записи видео перепутан со структурой чтения.");
        var capabilities = new byte[1000];
        // The empty item between ";;" must still use up a position: "720P" is the second option
        // but keeps firmware value 2 (1080P=0, empty=1, 720P=2).
        System.Text.Encoding.ASCII.GetBytes("1080P;;720P;").CopyTo(capabilities, 0);
        var menu = SettingsCatalog.WithMenu(SettingsCatalog.All.Single(section => section.Id == "video"), capabilities);
        Require(menu.Fields[0].Options[1] is { Value: "2", Label: "720P" }, "Пустой элемент capability сдвинул индексы прошивки.");
        var limits = new byte[228];
        // With limit bytes 225–227 set to 7, 6 and 8, an eight-character deviceId must be refused.
        limits[225] = 7;
        limits[226] = 6;
        limits[227] = 8;
        var user = SettingsCatalog.WithUserLimits(SettingsCatalog.All.Single(section => section.Id == "user"), limits);
        Reject(() => SettingsCodec.Apply(limits, user.Fields, new Dictionary<string, string> { ["deviceId"] = "12345678" }));
        foreach (var definition in SettingsCatalog.All)
        {
            Require(definition.Fields.All(field => field.Offset >= 0 && field.Length > 0 && field.Offset + field.Length <= definition.Size), "Поле выходит за границы native-структуры.");
        }
        var capabilityBlock = new byte[46];
        // Only byte 9 of the 46-byte block is set; it must lock "mute" and leave "resolution"
        // writable.
        capabilityBlock[9] = 1;
        var filtered = SettingsCatalog.WithCapabilities(SettingsCatalog.All.Single(section => section.Id == "video"), capabilityBlock);
        Require(filtered.Fields.Single(field => field.Id == "mute").ReadOnly && !filtered.Fields.Single(field => field.Id == "resolution").ReadOnly, "Флаг неподдерживаемой функции выключил другое поле.");
        // With no capability block at all, every field must become read-only.
        Require(SettingsCatalog.WithCapabilities(filtered, null).Fields.All(field => field.ReadOnly), "Без capabilities разрешена запись.");
        var rtmp = SettingsCatalog.All.Single(section => section.Id == "rtmp");
        // 128 bytes of URL plus one byte on each side; the URL is written from offset 1, and byte
        // 129 of the payload must become 1 while the caller's array keeps 0.
        var current = new byte[128 + 1 + 1];
        System.Text.Encoding.ASCII.GetBytes("rtmp://host/live").CopyTo(current, 1);
        var written = SettingsCatalog.WritePayload(rtmp, current);
        Require(written[129] == 1 && written[1] == (byte)'r' && current[129] == 0, "RTMP перепутал URL, протокол или исходный снимок.");
        var aes = SettingsCatalog.All.Single(section => section.Id == "aes");
        // A 32-character key must reach byte 35 of the 36-byte buffer, so no character may be cut
        // off.
        Require(SettingsCodec.Apply(new byte[36], aes.Fields, new Dictionary<string, string> { ["key"] = "0123456789ABCDEF0123456789ABCDEF" })[35] == (byte)'F', "Ключ AES обрезан до 31 символа.");
        var product = SettingsCatalog.All.Single(section => section.Id == "product");
        var ready = Enumerable.Repeat((byte)0xA5, product.Size).ToArray();
        var blank = Enumerable.Repeat((byte)0x5A, product.Size).ToArray();
        // The two product snapshots agree only in their zeroed first 12 bytes. The result must
        // then keep just a read-only "serial" field.
        Array.Clear(ready, 0, 12);
        Array.Clear(blank, 0, 12);
        var readyProduct = SettingsCatalog.WithKnownFields(product, ready, blank);
        Require(readyProduct.Fields.Length == 1 && readyProduct.Fields[0].Id == "serial" && readyProduct.Fields[0].ReadOnly, "Незаполненные поля короткого ответа представлены как действительные.");
    }

    static void CheckMenuEncoding()
    {
        var capabilities = new byte[1000];
        System.Text.Encoding.UTF8.GetBytes("5 минут;10 минут;").CopyTo(capabilities, 100);
        System.Text.Encoding.UTF8.GetBytes("Выкл.;;30 сек.;60 сек.;").CopyTo(capabilities, 200);
        System.Text.Encoding.UTF8.GetBytes("Выкл.;30 сек.;").CopyTo(capabilities, 300);
        // A 0xFF byte just before the list at offset 300 must not disturb the labels read from
        // there.
        capabilities[299] = 0xFF;
        var video = SettingsCatalog.All.Single(section => section.Id == "video");
        var menu = SettingsCatalog.WithMenu(video, capabilities).Fields;
        Require(menu.Single(field => field.Id == "segment").Options[0].Label == "5 минут", "Длительность файла в UTF-8 прочитана как ANSI.");
        var preRecord = menu.Single(field => field.Id == "preRecord").Options;
        Require(preRecord[0].Label == "Выкл." && preRecord[1] == new SettingOption("2", "30 сек."), "Подписи UTF-8 или индексы предзаписи повреждены.");
        Require(menu.Single(field => field.Id == "postRecord").Options[1].Label == "30 сек.", "Подписи записи после события повреждены.");
        // GetEncoding(0) gives the system ANSI code page; the sample is Cyrillic under 1251 and
        // Latin otherwise.
        var ansi = System.Text.Encoding.GetEncoding(0);
        var expected = ansi.CodePage == 1251 ? "Выкл." : "Arrêt";
        var bytes = ansi.GetBytes(expected);
        // Skipped when the system code page is UTF-8 or cannot round-trip the sample, since then
        // the ANSI bytes would not differ or would be lossy.
        if (ansi.CodePage != System.Text.Encoding.UTF8.CodePage && ansi.GetString(bytes) == expected)
        {
            Array.Clear(capabilities);
            bytes.CopyTo(capabilities, 200);
            Require(SettingsCatalog.WithMenu(video, capabilities).Fields.Single(field => field.Id == "preRecord").Options[0].Label == expected, "Подпись меню в системной ANSI-кодировке повреждена.");
        }
    }

    static void CheckEditor()
    {
        var section = new SettingsSection("test", "Настройки", 4, "read", "write", new[] { new SettingField("value", "Значение", 0, 1, "u8", null, 0, 10) });
        byte[] device = [1, 22, 33, 44];
        var writes = 0;
        byte[]? savedBackup = null;
        var connected = true;
        var ignoreWrite = false;
        // The delegates are read, write, backup and connection check. Reads return copies, so
        // later changes to device act like changes made on the hardware.
        var editor = new SettingsEditor(_ => (byte[])device.Clone(), (_, bytes) => { writes++; if (!ignoreWrite) device = bytes; }, (_, bytes) => savedBackup = (byte[])bytes.Clone(), () => { if (!connected) throw new IOException("Отключено"); });
        Require(editor.Load(section).GetValueOrDefault("value") == "1", "Сеанс не прочитал текущее значение.");
        editor.Save(section, new Dictionary<string, string> { ["value"] = "2" });
        // Only byte 0 may change, and the backup must hold the snapshot from before the write.
        Require(writes == 1 && device.AsSpan().SequenceEqual(new byte[] { 2, 22, 33, 44 }) && savedBackup![0] == 1, "Запись не сохранила остальные поля или исходную копию.");
        editor.Load(section);
        // The device changes after Load, so Save must notice the stale snapshot and refuse without
        // writing.
        device[1] = 99;
        FailsIo(() => editor.Save(section, new Dictionary<string, string> { ["value"] = "3" }));
        Require(writes == 1, "Старый снимок перезаписал новые данные.");
        editor.Load(section);
        connected = false;
        FailsIo(() => editor.Save(section, new Dictionary<string, string> { ["value"] = "3" }));
        Require(writes == 1, "Запись продолжилась без устройства.");
        connected = true;
        editor.Load(section);
        // The write is counted but not applied, so the read-back check after writing must fail.
        ignoreWrite = true;
        FailsIo(() => editor.Save(section, new Dictionary<string, string> { ["value"] = "3" }));
        Require(writes == 2, "Запись не выполнена для проверки readback.");
        // After a failed write the editor must demand a new Load before any further Save.
        FailsIo(() => editor.Save(section, new Dictionary<string, string> { ["value"] = "3" }));
        Require(writes == 2, "После ошибки записи разрешён повтор без чтения.");
        var started = false;
        // Reads succeed until the first write; the read-back after writing then throws. This
        // simulates a device that stops answering mid-save.
        var partialEditor = new SettingsEditor(_ => started ? throw new IOException("Нет ответа") : [1, 22, 33, 44], (_, _) => started = true, (_, _) => { }, () => { });
        partialEditor.Load(section);
        // The IOException must say the write may be partial (the message must contain "частично");
        // a silent success is turned into a failure.
        try { partialEditor.Save(section, new Dictionary<string, string> { ["value"] = "2" }); throw new InvalidOperationException("Отсутствие readback скрыто."); }
        catch (IOException error) { Require(error.Message.Contains("частично"), "После начатой записи потеряно сообщение о возможном частичном результате."); }
    }

    /// <summary>
    /// Only IOException counts as the expected refusal; other exceptions propagate, and normal
    /// completion is a failure.
    /// </summary>
    static void FailsIo(Action action)
    {
        try { action(); }
        catch (IOException) { return; }
        throw new InvalidOperationException("Опасная операция не отклонена.");
    }

    internal static void Require(bool ok, string message)
    {
        if (!ok)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// ArgumentException and its subclasses, such as ArgumentOutOfRangeException, count as
    /// rejection; other exceptions propagate to Main.
    /// </summary>
    internal static void Reject(Action action)
    {
        try { action(); }
        catch (ArgumentException) { return; }
        throw new InvalidOperationException("Некорректное изменение принято.");
    }
}
