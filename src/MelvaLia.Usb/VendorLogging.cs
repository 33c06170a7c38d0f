namespace MelvaLia.Usb;

// The vendor library writes a log that holds Wi-Fi and server passwords unless ULOG.INI beside it sets Level=2147483647.
static class VendorLogging
{
    const string Disabled = "2147483647";

    public static void EnsureDisabled(string directory)
    {
        var path = Path.Combine(directory, "ULOG.INI");
        // A missing file is created with logging off.
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "[CONFIG]\r\nLevel=" + Disabled + "\r\n");
            return;
        }
        // Only the last Level line is checked.
        var level = File.ReadAllLines(path).Select(line => line.Trim()).LastOrDefault(line => line.StartsWith("Level=", StringComparison.OrdinalIgnoreCase));
        // Any other value, or no Level line at all, stops the load. The user's file is never
        // edited.
        if (level?["Level=".Length..].Trim() != Disabled)
            throw new IOException("Журнал libusbctrl.dll включён в " + path + ": в него попадут пароли. Укажите Level=" + Disabled + ".");
    }
}
