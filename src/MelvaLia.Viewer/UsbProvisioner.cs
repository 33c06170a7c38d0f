/*
 * Polls twice a second for service-mode A11s and configures each newly seen one with the entered
 * Wi-Fi and this server's host on port 6608, reporting progress through the status callback.
 */
using MelvaLia.Usb;

namespace MelvaLia.Viewer;

// Gives every A11 plugged in service USB mode the entered Wi-Fi and this server's address.
internal static class UsbProvisioner
{
    public static async Task WatchAsync(string host, string ssid, string password, Action<string> status, CancellationToken token)
    {
        var configured = new HashSet<string>(StringComparer.Ordinal);
        status($"Подключите A11 в сервисном USB-режиме: он получит Wi-Fi «{ssid}» и сервер {host}:6608.");
        while (true)
        {
            var devices = await Task.Run(() => UsbDevices.Find("0001"), token);
            // Forgetting ids that are no longer present makes an unplugged and replugged device
            // configure again.
            configured.IntersectWith(devices);
            foreach (var device in devices.Where(d => !configured.Contains(d)))
            {
                // Marked before trying, so a failed device is not retried until it is replugged.
                configured.Add(device);
                status($"Настройка A11 {device}…");
                try
                {
                    // A started configuration is finished even when the watch is being stopped.
                    await ConfigureAsync(device, host, ssid, password);
                    status($"A11 {device} настроен: Wi-Fi «{ssid}», сервер {host}:6608. Подключите следующий A11.");
                }
                catch (Exception exception) when (exception is IOException or InvalidOperationException)
                {
                    status($"A11 {device} не настроен: {exception.Message} Переподключите его для повтора.");
                }
            }
            await Task.Delay(500, token);
        }
    }

    private static async Task ConfigureAsync(string device, string host, string ssid, string password)
    {
        using var client = new UsbSettingsClient();
        // Each save follows a read of the same section on the same client, because the module
        // refuses to save a section it hasn't read in that session.
        await SendAsync(client, new("read", device, "wifi"));
        await SendAsync(client, new("save", device, "wifi", new() { ["enabled"] = "1", ["ap"] = "0", ["dhcp"] = "1", ["ssid"] = ssid, ["password"] = password }));
        await SendAsync(client, new("read", device, "cms"));
        await SendAsync(client, new("save", device, "cms", new() { ["type"] = "2", ["enabled"] = "1", ["host"] = host, ["port"] = "6608" }));
    }

    private static async Task SendAsync(UsbSettingsClient client, SettingsRequest request)
    {
        var reply = await client.SendAsync(request, CancellationToken.None);
        // A refused request becomes an IOException, which WatchAsync reports for that device.
        if (!reply.Ok) throw new IOException(reply.Message);
    }
}
