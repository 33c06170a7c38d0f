/*
 * Serves the USB settings module as a line-driven process. Main turns each request into a reply
 * through Handle, and any exception becomes a failed reply, so the loop keeps going. Reading a
 * section first tailors it to the connected recorder and keeps the tailored copy, which a later
 * save in the same process needs and writes with. Native calls go through libusbctrl.dll, which is
 * loaded once on first use after its logging is checked, and each call is resolved by export name.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace MelvaLia.Usb;

// --settings: one JSON SettingsRequest a line on stdin, one "MELVALIA_SETTINGS:" + SettingsReply line each on stdout.
static class Program
{
    /// <summary>
    /// Shape of every native export used here: it fills or sends the buffer of the given size and
    /// returns 0 on failure, which Read and Write turn into an IOException.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    delegate int Transfer([In, Out] byte[] buffer, int size);

    static nint library;
    /// <summary>
    /// Set by every request; VerifyDevice compares against it and Backup names files after it.
    /// </summary>
    static string device = "";
    /// <summary>
    /// Sections as tailored by the last read, by id; save refuses a section that is not here.
    /// </summary>
    static readonly Dictionary<string, SettingsSection> loaded = [];

    static int Main(string[] args)
    {
        if (!args.Contains("--settings"))
        {
            Console.Error.WriteLine("Использование: MelvaLia.Usb --settings");
            return 2;
        }
        // Makes legacy code page encodings available to Encoding.GetEncoding in this process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var editor = new SettingsEditor(section => Read(section.ReadFunction, section.Size), Write, Backup, VerifyDevice);
        for (string? line; (line = Console.ReadLine()) is not null;)
        {
            SettingsReply reply;
            // A line of JSON null deserializes to null and is answered as an empty request;
            // malformed JSON throws and becomes a failed reply.
            try { reply = Handle(JsonSerializer.Deserialize<SettingsRequest>(line) ?? throw new InvalidDataException("Пустой запрос."), editor); }
            catch (Exception error) { reply = new(false, error.Message); }
            Console.WriteLine("MELVALIA_SETTINGS:" + JsonSerializer.Serialize(reply));
        }
        return 0;
    }

    static SettingsReply Handle(SettingsRequest request, SettingsEditor editor)
    {
        device = request.Device;
        if (request.Command == "list")
            return new(true, "Разделов настроек: " + SettingsCatalog.All.Length, SettingsCatalog.All);
        var section = SettingsCatalog.All.SingleOrDefault(item => item.Id == request.Section) ?? throw new ArgumentException("Неизвестный раздел настроек.");
        switch (request.Command)
        {
            case "read":
                section = Prepare(section);
                var values = editor.Load(section);
                // Keeps the tailored section so save validates and writes with the same fields,
                // limits and menus the user was shown.
                loaded[section.Id] = section;
                return new(true, "Прочитано: " + section.Title, Values: values, Fields: section.Fields);
            case "save":
                if (!loaded.TryGetValue(section.Id, out var read)) throw new IOException("Сначала прочитайте раздел.");
                if (read.WriteFunction.Length == 0) throw new ArgumentException("Раздел доступен только для чтения.");
                var desired = request.Values ?? [];
                // Reads the device's current bytes, applies the wanted values and validates the
                // result before editor.Save, so a rejected value fails with nothing written.
                SettingsCatalog.Validate(read, SettingsCodec.Apply(Read(read.ReadFunction, read.Size), read.Fields, desired));
                return new(true, editor.Save(read, desired));
            default:
                throw new ArgumentException("Неизвестная команда модуля USB.");
        }
    }

    // Fields as this device allows them: its menus, length limits, unsupported functions and the fields it fills.
    static SettingsSection Prepare(SettingsSection section)
    {
        VerifyDevice();
        if (section.Id is "video" or "system") section = SettingsCatalog.WithMenu(section, Read("USBCTRL_ReadMenuCapability", 1000));
        if (section.Id == "user") section = SettingsCatalog.WithUserLimits(section, Read(section.ReadFunction, section.Size));
        // Reads the section twice into buffers pre-filled with different bytes, so bytes the
        // device leaves unwritten differ between the two copies.
        if (section.Id == "product") section = SettingsCatalog.WithKnownFields(section, Read(section.ReadFunction, section.Size, 0xA5), Read(section.ReadFunction, section.Size, 0x5A));
        byte[]? unsupported = null;
        // The unsupported-function export is optional; without it WithCapabilities gets null.
        if (NativeLibrary.TryGetExport(Library(), "USBCTRL_ReadUnsupportFunction", out _)) unsupported = Read("USBCTRL_ReadUnsupportFunction", 46);
        return SettingsCatalog.WithCapabilities(section, unsupported);
    }

    static nint Library()
    {
        if (library != 0) return library;
        // Runs before the library is loaded, so if the log check throws, the library stays
        // unloaded and the next call checks again.
        VendorLogging.EnsureDisabled(AppContext.BaseDirectory);
        return library = NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libusbctrl.dll"));
    }

    static Transfer Export(string name) =>
        NativeLibrary.TryGetExport(Library(), name, out var address)
            ? Marshal.GetDelegateForFunctionPointer<Transfer>(address)
            : throw new IOException($"В libusbctrl.dll отсутствует {name}.");

    static byte[] Read(string function, int size, byte fill = 0)
    {
        var buffer = new byte[size];
        Array.Fill(buffer, fill);
        if (Export(function)(buffer, size) == 0) throw new IOException("Регистратор не ответил на чтение настроек.");
        return buffer;
    }

    static void Write(SettingsSection section, byte[] edited)
    {
        var payload = SettingsCatalog.WritePayload(section, edited);
        if (Export(section.WriteFunction)(payload, payload.Length) == 0) throw new IOException("Регистратор не принял запись настроек.");
    }

    static void Backup(SettingsSection section, byte[] original)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaLiaViewer", "usb-backups");
        Directory.CreateDirectory(directory);
        // Every character that isn't a letter or digit becomes an underscore, e.g. USB\A&B becomes
        // USB_A_B, so the id can be used in a file name.
        var name = string.Concat(device.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
        File.WriteAllBytes(Path.Combine(directory, $"{name}-{section.Id}-{DateTime.Now:yyyyMMdd-HHmmss-fff}.bin"), original);
    }

    static void VerifyDevice()
    {
        // The list pattern matches only a one-element list, so zero or several service-mode
        // devices fail just as a different device does.
        if (UsbDevices.Find("0001") is not [var present] || present != device)
            throw new IOException("Регистратор отключён или подключено несколько A11. Подключите один A11 и прочитайте настройки заново.");
    }
}
