/*
 * Opening the window starts a USB settings client, lists the sections and starts polling that the
 * device is still plugged in. Selecting a section or pressing read fetches its values and the
 * device-tailored field list. Saving sends only the fields whose editor differs from what was
 * read, then reads the section again to show what the device holds. RunAsync serializes these
 * steps and decides whether an error only shows a message or ends the session; once stopped, the
 * window never reconnects.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using MelvaLia.Usb;

namespace MelvaLia.Viewer;

// Settings of one A11 in service USB mode, read and written through the USB module's session.
public sealed class UsbSettingsWindow : Window
{
    private readonly string device;
    private readonly CancellationTokenSource stopping = new();
    private readonly ListBox sections = new() { Width = 260 };
    private readonly StackPanel fields = new() { Spacing = 10 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Text = "Подключение к регистратору…" };
    private readonly Button read = new() { Content = "Прочитать", IsEnabled = false };
    private readonly Button save = new() { Content = "Сохранить", IsEnabled = false };
    /// <summary>
    /// Per field id, a function returning the editor's current value in the form the module
    /// expects.
    /// </summary>
    private readonly Dictionary<string, Func<string>> editors = [];
    private UsbSettingsClient? client;
    private SettingsSection? section;
    private Dictionary<string, string> values = [];
    private bool busy;

    public UsbSettingsWindow(string device)
    {
        this.device = device;
        Title = "Настройки A11 " + device;
        Width = 960;
        Height = 680;
        sections.ItemTemplate = new FuncDataTemplate<SettingsSection>((item, _) => new TextBlock { Text = item?.Title });
        sections.SelectionChanged += async (_, _) => await ReadAsync();
        read.Click += async (_, _) => await ReadAsync();
        save.Click += async (_, _) => await SaveAsync();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { read, save } };
        var body = new DockPanel { Margin = new(16, 0, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        status.Margin = new(0, 8, 0, 0);
        body.Children.Add(buttons);
        body.Children.Add(status);
        body.Children.Add(new ScrollViewer { Content = fields, Margin = new(0, 12, 0, 0) });
        var layout = new DockPanel { Margin = new(16) };
        DockPanel.SetDock(sections, Dock.Left);
        layout.Children.Add(sections);
        layout.Children.Add(body);
        Content = layout;
        Opened += async (_, _) => await StartAsync();
        Closed += (_, _) => StopSession();
    }

    public void StopSession()
    {
        stopping.Cancel();
        client?.Dispose();
        client = null;
        read.IsEnabled = save.IsEnabled = sections.IsEnabled = false;
    }

    public void DeviceDisconnected()
    {
        // Already stopped: keep the status text that explains why.
        if (client is null && stopping.IsCancellationRequested) return;
        StopSession();
        status.Text = "Регистратор отключён. Сеанс настройки закрыт: подключите A11 и откройте настройки заново.";
    }

    private async Task StartAsync()
    {
        await RunAsync(async () =>
        {
            client = new UsbSettingsClient();
            var reply = await SendAsync(new("list", device));
            sections.ItemsSource = reply.Sections;
            status.Text = "Выберите раздел настроек.";
        });
        // Started even when listing failed; it ends at once if the session has stopped, and
        // otherwise reports a later disconnect.
        _ = WatchDeviceAsync();
    }

    private async Task WatchDeviceAsync()
    {
        try
        {
            while (true)
            {
                await Task.Delay(1000, stopping.Token);
                var devices = await Task.Run(() => UsbDevices.Find("0001"), stopping.Token);
                if (!devices.Contains(device)) { DeviceDisconnected(); return; }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) when (exception is IOException or DllNotFoundException) { DeviceDisconnected(); }
    }

    private async Task ReadAsync()
    {
        if (sections.SelectedItem is not SettingsSection selected) return;
        await RunAsync(async () =>
        {
            var reply = await SendAsync(new("read", device, selected.Id));
            // The reply's fields replace the catalog's, since the module adjusts menus, length
            // limits and supported functions to this device.
            section = selected with { Fields = reply.Fields ?? [] };
            values = reply.Values ?? [];
            ShowFields();
            status.Text = reply.Message;
        });
    }

    private async Task SaveAsync()
    {
        if (section is null) return;
        // Only values that differ from the last read are sent; e.g. editing one field of ten sends
        // a one-entry dictionary.
        var changed = editors.Where(editor => editor.Value() != values.GetValueOrDefault(editor.Key, "")).ToDictionary(editor => editor.Key, editor => editor.Value());
        if (changed.Count == 0) { status.Text = "Изменений нет."; return; }
        // A local copy, so the closure keeps the section being saved while the field is reassigned
        // inside it.
        var saved = section;
        await RunAsync(async () =>
        {
            var reply = await SendAsync(new("save", device, saved.Id, changed));
            // Reading back shows what the device holds after the write rather than what was typed.
            var again = await SendAsync(new("read", device, saved.Id));
            values = again.Values ?? [];
            section = saved with { Fields = again.Fields ?? [] };
            ShowFields();
            status.Text = reply.Message;
        });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Async event handlers that arrive while a request runs, or after the session stopped, are
        // dropped rather than queued.
        if (busy || stopping.IsCancellationRequested) return;
        busy = true;
        read.IsEnabled = save.IsEnabled = false;
        try { await action(); }
        catch (SettingsRefused refused) { status.Text = refused.Message; }
        catch (Exception exception) when (exception is IOException or InvalidOperationException or ObjectDisposedException)
        {
            StopSession();
            status.Text = exception.Message;
        }
        finally
        {
            busy = false;
            // With the session stopped the buttons stay disabled; save needs a writable section
            // with at least one editable field.
            if (client is not null)
            {
                read.IsEnabled = section is not null;
                save.IsEnabled = section is { WriteFunction.Length: > 0 } && section.Fields.Any(field => !field.ReadOnly);
            }
        }
    }

    private async Task<SettingsReply> SendAsync(SettingsRequest request)
    {
        var reply = await client!.SendAsync(request, stopping.Token);
        return reply.Ok ? reply : throw new SettingsRefused(reply.Message);
    }

    private void ShowFields()
    {
        fields.Children.Clear();
        editors.Clear();
        foreach (var field in section!.Fields)
        {
            var value = values.GetValueOrDefault(field.Id, "");
            Control editor;
            if (field.Options is { } options)
            {
                // A device value not in the menu gets an extra entry labelled with it, so it shows
                // as selected and is sent back unchanged.
                var choices = options.Any(option => option.Value == value) ? options : [.. options, new(value, "Значение устройства: " + value)];
                var box = new ComboBox { ItemsSource = choices.Select(option => option.Label).ToArray(), IsEnabled = !field.ReadOnly, MinWidth = 240 };
                box.SelectedIndex = Array.FindIndex(choices, option => option.Value == value);
                // With nothing selected the value read is returned, so the field counts as
                // unchanged.
                editors[field.Id] = () => box.SelectedIndex >= 0 ? choices[box.SelectedIndex].Value : value;
                editor = box;
            }
            else
            {
                var text = new TextBox { Text = value, IsReadOnly = field.ReadOnly, MaxWidth = 420, HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 240 };
                if (field.Secret) text.PasswordChar = '•';
                // For text kinds Max is a length in characters, while numeric kinds use it as a
                // value range. The int.MaxValue test leaves the default long.MaxValue unlimited
                // and keeps the cast from overflowing.
                if (field.Kind is not ("u8" or "u16" or "u32" or "i32") && field.Max < int.MaxValue) text.MaxLength = (int)field.Max;
                editors[field.Id] = () => text.Text ?? "";
                editor = text;
            }
            var label = new TextBlock { Text = field.Label + (field.ReadOnly ? " (только чтение)" : ""), Opacity = 0.8 };
            fields.Children.Add(new StackPanel { Spacing = 4, Children = { label, editor } });
        }
    }

    /// <summary>
    /// Marks a reply with Ok false, which RunAsync shows without ending the session.
    /// </summary>
    private sealed class SettingsRefused(string message) : Exception(message);
}
