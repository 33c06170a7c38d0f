/*
 * Sends list, read and save requests through UsbSettingsClient for a device named in the StandIns
 * device list, and checks what reaches the device memory file. It also checks the viewer's
 * automatic A11 setup. Plug writes one device line, and writing an empty list unplugs the device.
 * The last two tests run MainViewModel with the server; the second one holds its setup delegate
 * open to test pausing.
 */
using System.Text;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using MelvaLia.Usb;
using MelvaLia.Viewer;
using Xunit;
using static MelvaLia.Tests.StandIns;

namespace MelvaLia.Tests;

// Jobs 9 and 10: the USB module's --settings protocol on the vendor SDK stand-in, and automatic A11 setup.
public sealed class UsbTests : IDisposable
{
    /// <summary>
    /// One fixed device id is used for the device list and for every request.
    /// </summary>
    private const string Device = @"USB\VID_1D6B&PID_0001\A11SN0001";
    private readonly StandIns standIns = new();

    private void Plug(string device = Device) => File.WriteAllText(standIns.Devices, device + "\n");

    [Fact]
    public async Task ModuleListsReadsSavesWithBackupAndReadsBack()
    {
        Plug();
        using var module = new UsbSettingsClient();
        var list = await module.SendAsync(new("list", Device), CancellationToken.None);
        Assert.Contains(list.Sections!, section => section.Id == "wifi" && section.Title == "Wi-Fi и IP-адрес");
        var read = await module.SendAsync(new("read", Device, "wifi"), CancellationToken.None);
        Assert.True(read.Ok, read.Message);
        Assert.Equal("Office", read.Values!["ssid"]);
        Assert.True(read.Fields!.Single(field => field.Id == "password").Secret);
        // Saving keeps a backup of the old section under the XDG data folder, and its UTF-16 text
        // still holds the old SSID.
        var saved = await module.SendAsync(new("save", Device, "wifi", new() { ["ssid"] = "Warehouse" }), CancellationToken.None);
        Assert.True(saved.Ok, saved.Message);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(standIns.Folder, "data", "MelvaLiaViewer", "usb-backups")));
        Assert.Contains("Office", Encoding.Unicode.GetString(File.ReadAllBytes(backup)));
        // Reading again returns the saved value.
        var again = await module.SendAsync(new("read", Device, "wifi"), CancellationToken.None);
        Assert.Equal("Warehouse", again.Values!["ssid"]);
        var product = await module.SendAsync(new("read", Device, "product"), CancellationToken.None);
        Assert.Equal("A11", product.Values!["model"]);
        // Every product field is read-only.
        Assert.All(product.Fields!, field => Assert.True(field.ReadOnly));
    }

    [Fact]
    public async Task ModuleRefusesInvalidSavesAndAnUnpluggedDevice()
    {
        Plug();
        using var module = new UsbSettingsClient();
        // A save is refused until its section has been read.
        var early = await module.SendAsync(new("save", Device, "wifi", new() { ["ssid"] = "X" }), CancellationToken.None);
        Assert.Equal("Сначала прочитайте раздел.", early.Message);
        await module.SendAsync(new("read", Device, "wifi"), CancellationToken.None);
        // An address with three parts fails IPv4 validation, and below it an empty SSID breaks the
        // Wi-Fi rule.
        var invalid = await module.SendAsync(new("save", Device, "wifi", new() { ["ip"] = "300.1.1" }), CancellationToken.None);
        Assert.False(invalid.Ok);
        Assert.Equal("IP-адрес: введите IPv4 из четырёх чисел.", invalid.Message);
        var rule = await module.SendAsync(new("save", Device, "wifi", new() { ["ssid"] = "" }), CancellationToken.None);
        Assert.Equal("Для включения Wi-Fi укажите имя сети.", rule.Message);
        // Emptying the list unplugs the device, so the read fails, and the memory must not hold
        // the value from the refused save.
        File.WriteAllText(standIns.Devices, "");
        var unplugged = await module.SendAsync(new("read", Device, "wifi"), CancellationToken.None);
        Assert.False(unplugged.Ok);
        Assert.StartsWith("Регистратор отключён", unplugged.Message);
        Assert.DoesNotContain("Warehouse", File.ReadAllText(standIns.Memory, Encoding.Unicode));
    }

    [AvaloniaFact]
    public async Task PluggedA11GetsTheWifiAndServerAddress()
    {
        standIns.ThreeCameras();
        var viewer = new MainViewModel();
        try
        {
            viewer.Begin();
            await Until(() => viewer.Status.StartsWith("Сервер работает"), "сервер");
            viewer.WifiSsid = "Fieldnet";
            viewer.WifiPassword = "1234567";
            // A seven-character password is refused and WifiReady stays false, while eight
            // characters start the wait for an A11.
            viewer.WifiCommand.Execute(null);
            Assert.Equal("Введите имя Wi-Fi и пароль длиной не менее 8 символов.", viewer.Error);
            Assert.False(viewer.WifiReady);
            viewer.WifiPassword = "12345678";
            viewer.WifiCommand.Execute(null);
            await Until(() => viewer.UsbStatus.StartsWith("Подключите A11"), "ожидание A11");
            Plug();
            await Until(() => viewer.UsbStatus.StartsWith("A11 " + Device + " настроен"), "настройка A11");
            // The memory must hold the SSID in UTF-16 and the server's first local address as
            // null-terminated ASCII.
            var memory = File.ReadAllBytes(standIns.Memory);
            Assert.Contains("Fieldnet", Encoding.Unicode.GetString(memory));
            Assert.Contains(ServerProcess.LocalAddresses()[0] + "\0", Encoding.ASCII.GetString(memory));
            // Pausing returns true and clears WifiReady. After the device is unplugged, resuming
            // sets WifiReady again and goes back to waiting.
            Assert.True(await viewer.PauseAutomaticUsbAsync());
            Assert.False(viewer.WifiReady);
            File.WriteAllText(standIns.Devices, "");
            await viewer.ResumeAutomaticUsbAsync();
            Assert.True(viewer.WifiReady);
            await Until(() => viewer.UsbStatus.StartsWith("Подключите A11"), "возобновление");
        }
        finally { await viewer.CloseAsync(); }
    }

    [AvaloniaFact]
    public async Task UsbSettingsStayClosedWhileAutomaticSetupCannotPause()
    {
        standIns.ThreeCameras();
        Plug();
        var release = new TaskCompletionSource();
        // The setup delegate reports a status and then waits on release, so automatic setup stays
        // busy until the test lets it go.
        var viewer = new MainViewModel(null, async (_, status, _) => { status("Настройка A11…"); await release.Task; });
        var window = new MainWindow { DataContext = viewer };
        var settings = window.FindControl<Button>("UsbSettingsButton")!;
        try
        {
            window.Show();
            await Until(() => viewer.Status.StartsWith("Сервер работает") && settings.IsEnabled, "сервер и A11");
            viewer.WifiSsid = "Fieldnet";
            viewer.WifiPassword = "12345678";
            viewer.WifiCommand.Execute(null);
            await Until(() => viewer.UsbStatus == "Настройка A11…", "автонастройка");
            // The pause does not finish while setup is held, and clicking the settings button
            // meanwhile shows a refusal instead of opening settings.
            var held = viewer.PauseAutomaticUsbAsync();
            settings.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => window.FindControl<TextBlock>("UsbConnectionText")!.Text == "Автонастройка USB ещё занята регистратором. Повторно откройте настройки.", "отказ");
            // Once setup is released, the pending pause completes with true.
            release.SetResult();
            Assert.True(await held);
        }
        finally
        {
            // TrySetResult also frees the delegate when an assertion failed before the release.
            release.TrySetResult();
            await viewer.CloseAsync();
            window.Close();
        }
    }

    public void Dispose() => standIns.Dispose();
}
