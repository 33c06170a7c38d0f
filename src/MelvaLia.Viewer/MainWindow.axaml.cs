/*
 * Drives the main viewer window: hold-to-talk input, scrub tracking on the two seek sliders, the
 * zoom animation between a camera tile and the focused video, a watcher for a service USB device,
 * and a deferred close. Camera transitions share one overlay frame, and cameraAnimating lets only
 * one run at a time. The USB watcher starts when the window opens and runs until closing cancels
 * usbMonitorStopping. While exactly one device is present it asks the view model to pause
 * automatic USB work, and that pause is also required before the settings dialog opens.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using MelvaLia.Usb;

namespace MelvaLia.Viewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by PlaceTransition and AnimateCameraAsync; the overlay frame is scaled and moved only
    /// through this matrix.
    /// </summary>
    private readonly MatrixTransform cameraTransform = new();
    private readonly UsbConnectionState usbConnection = new();
    private readonly CancellationTokenSource usbMonitorStopping = new();
    /// <summary>
    /// closing marks that shutdown has started; mayClose is set only after the view model has
    /// finished closing, and lets the second Close go through.
    /// </summary>
    private bool closing;
    private bool mayClose;
    private bool cameraAnimating;
    /// <summary>
    /// Tile bounds recorded when a camera opens, so the back animation can shrink to the same
    /// place.
    /// </summary>
    private Rect? cameraTile;
    private UsbSettingsWindow? settingsWindow;
    private bool settingsOpening;

    public MainWindow()
    {
        // Runs before InitializeComponent so the added resources are already in the application
        // dictionary when the markup loads.
        AddThemeResources(Application.Current!.Resources);
        InitializeComponent();
        CameraGrid.ItemsPanel = new FuncTemplate<Panel?>(BuildItemsPanel);
        CameraGrid.ItemTemplate = CameraCardTemplate;
        IncomingHost.Child = BuildIncomingBanner();
        RecordingList.ItemTemplate = new FuncDataTemplate<RecordingGroup>((_, _) => RecordingTemplates.BuildGroup(null!));
        AlarmList.ItemTemplate = new FuncDataTemplate<AlarmGroup>((_, _) => BuildAlarmGroup());
        // Hold-to-talk uses tunnelling handlers so they run before the Button's own pointer and
        // key handling. Capturing the pointer keeps the release routed here even if the pointer
        // leaves the button.
        TalkButton.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(TalkButton).Properties.IsLeftButtonPressed)
                return;
            TalkButton.Focus();
            e.Pointer.Capture(TalkButton);
            e.Handled = true;
            if (DataContext is MainViewModel vm)
                _ = vm.StartTalkAsync();
        }, RoutingStrategies.Tunnel);
        TalkButton.AddHandler(PointerReleasedEvent, (_, e) =>
        {
            StopTalk();
            e.Pointer.Capture(null);
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        // Talking is also stopped on capture loss, key release, focus loss and window
        // deactivation, so no path leaves the microphone on after the user lets go.
        TalkButton.PointerCaptureLost += (_, _) => StopTalk();
        TalkButton.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key is not (Key.Space or Key.Enter))
                return;
            e.Handled = true;
            if (DataContext is MainViewModel vm)
                _ = vm.StartTalkAsync();
        }, RoutingStrategies.Tunnel);
        TalkButton.AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key is not (Key.Space or Key.Enter))
                return;
            e.Handled = true;
            StopTalk();
        }, RoutingStrategies.Tunnel);
        TalkButton.LostFocus += (_, _) => StopTalk();
        Deactivated += (_, _) => StopTalk();
        // BeginScrub runs on the tunnelling press, before the slider starts moving its value.
        SeekSlider.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(SeekSlider).Properties.IsLeftButtonPressed && DataContext is MainViewModel vm)
                vm.Recordings.BeginScrub();
        }, RoutingStrategies.Tunnel);
        // Registered with handledEventsToo because the slider may mark the release handled, and
        // EndScrub must still pair with BeginScrub.
        SeekSlider.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                vm.Recordings.EndScrub();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // A lost capture also ends the scrub, so a scrub cannot stay open without a release.
        SeekSlider.PointerCaptureLost += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                vm.Recordings.EndScrub();
        };
        // Arrow, Home and End keys move the value, so keyboard seeking is bracketed the same way
        // as dragging.
        SeekSlider.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right or Key.Home or Key.End)
            {
                if (DataContext is MainViewModel vm)
                    vm.Recordings.BeginScrub();
            }
        }, RoutingStrategies.Tunnel);
        SeekSlider.AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right or Key.Home or Key.End)
            {
                if (DataContext is MainViewModel vm)
                    vm.Recordings.EndScrub();
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // Same scrub bracketing as SeekSlider, but it drives the alarm clip player.
        AlarmSeekSlider.AddHandler(PointerPressedEvent, (_, e) =>
        {
            if (e.GetCurrentPoint(AlarmSeekSlider).Properties.IsLeftButtonPressed
                && DataContext is MainViewModel vm)
                vm.Alarms.ClipPlayer.BeginScrub();
        }, RoutingStrategies.Tunnel);
        AlarmSeekSlider.AddHandler(PointerReleasedEvent, (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                vm.Alarms.ClipPlayer.EndScrub();
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        AlarmSeekSlider.PointerCaptureLost += (_, _) =>
        {
            if (DataContext is MainViewModel vm)
                vm.Alarms.ClipPlayer.EndScrub();
        };
        AlarmSeekSlider.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right or Key.Home or Key.End)
            {
                if (DataContext is MainViewModel vm)
                    vm.Alarms.ClipPlayer.BeginScrub();
            }
        }, RoutingStrategies.Tunnel);
        AlarmSeekSlider.AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key is Key.Left or Key.Right or Key.Home or Key.End)
            {
                if (DataContext is MainViewModel vm)
                    vm.Alarms.ClipPlayer.EndScrub();
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
        // Escape collapses an expanded alarm clip; for any other key, or with no expanded clip,
        // the event is left unhandled.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not MainViewModel vm
                    || vm.Alarms is not { ClipExpanded: true } alarms)
                return;
            alarms.ClipExpanded = false;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    private void StopTalk()
    {
        // During a call talking stays on, so the release paths do nothing.
        if (DataContext is MainViewModel { InCall: false } vm)
            vm.StopTalk();
    }

    private void OnAlarmBodySizeChanged(object? sender, SizeChangedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.Alarms.SetClipHostSize(e.NewSize.Width, e.NewSize.Height);
    }

    /// <summary>
    /// Converts the control's bounds into CameraTransitionLayer coordinates. If the point cannot be
    /// translated, the origin is used.
    /// </summary>
    private Rect InTransitionLayer(Control control) => new(
        control.TranslatePoint(new(), CameraTransitionLayer) ?? default,
        control.Bounds.Size);

    private void PlaceTransition(Rect bounds)
    {
        Canvas.SetLeft(CameraTransitionFrame, bounds.X);
        Canvas.SetTop(CameraTransitionFrame, bounds.Y);
        CameraTransitionFrame.Width = bounds.Width;
        CameraTransitionFrame.Height = bounds.Height;
        // The top-left origin and identity matrix mean a scale grows from the frame's corner. The
        // translation in AnimateCameraAsync therefore moves that corner directly.
        CameraTransitionFrame.RenderTransformOrigin = new(0, 0, RelativeUnit.Relative);
        CameraTransitionFrame.RenderTransform = cameraTransform;
        cameraTransform.Matrix = Matrix.Identity;
    }

    /// <summary>
    /// Animates linearly from one rectangle to the other, one frame at a time, and completes when
    /// the time is up. opening only selects the duration: 620 ms to open, 500 ms to close.
    /// </summary>
    private async Task AnimateCameraAsync(Rect from, Rect to, bool opening)
    {
        var duration = opening ? 620 : 500;
        var completion = new TaskCompletionSource();
        var clock = Stopwatch.StartNew();
        RequestAnimationFrame(Frame);
        await completion.Task;
        return;

        void Frame(TimeSpan _)
        {
            var progress = Math.Min(clock.Elapsed.TotalMilliseconds / duration, 1);
            if (progress < 1)
            {
                // Example: from 200x100 at (10,20) to 800x400 at (0,0), at progress 0.5. The width
                // is 500, so scaleX is 2.5, and x is -5. The scale applies first, then the
                // translation.
                var width = from.Width + (to.Width - from.Width) * progress;
                var height = from.Height + (to.Height - from.Height) * progress;
                var scaleX = width / from.Width;
                var scaleY = height / from.Height;
                var x = (to.X - from.X) * progress;
                var y = (to.Y - from.Y) * progress;
                cameraTransform.Matrix = Matrix.CreateScale(scaleX, scaleY) * Matrix.CreateTranslation(x, y);
                RequestAnimationFrame(Frame);
                return;
            }

            // The last frame puts the frame at the target bounds with an identity matrix, so it
            // ends at the exact target rectangle without any leftover scaling.
            PlaceTransition(to);
            completion.TrySetResult();
        }
    }

    private async Task FadeTransitionAsync()
    {
        var completion = new TaskCompletionSource();
        var clock = Stopwatch.StartNew();
        RequestAnimationFrame(Frame);
        await completion.Task;
        return;

        void Frame(TimeSpan _)
        {
            // Fades the overlay from opaque to clear over 180 ms.
            var progress = Math.Min(clock.Elapsed.TotalMilliseconds / 180, 1);
            CameraTransitionFrame.Opacity = 1 - progress;
            if (progress < 1)
                RequestAnimationFrame(Frame);
            else
                completion.TrySetResult();
        }
    }

    private async void OnOpenCamera(object? sender, RoutedEventArgs e)
    {
        // The guard drops clicks while a transition is running, and clicks from buttons whose data
        // context is not a camera.
        if (cameraAnimating || sender is not Button button
                || button.DataContext is not CameraViewModel camera
                || DataContext is not MainViewModel vm)
            return;
        cameraAnimating = true;
        try
        {
            var from = InTransitionLayer(button);
            cameraTile = from;
            CameraTransitionImage.DataContext = camera;
            PlaceTransition(from);
            CameraTransitionFrame.Opacity = 1;
            CameraTransitionFrame.IsVisible = true;
            // The focused view stays hidden until the finally block, so only the moving frame
            // shows during the zoom.
            FocusedVideo.Opacity = 0;
            FocusedToolbar.Opacity = 0;
            FocusedSidebar.Opacity = 0;
            vm.SelectedCamera = camera;
            var to = default(Rect);
            // The focused view needs a layout pass after SelectedCamera changes. This polls up to
            // five times, 16 ms apart, for non-zero bounds. If the bounds never appear, the camera
            // opens without animating.
            for (var attempt = 0; attempt < 5; attempt++)
            {
                await Task.Delay(16);
                to = InTransitionLayer(FocusedVideo);
                if (to is { Width: > 0, Height: > 0 })
                    break;
            }

            if (to is { Width: > 0, Height: > 0 })
                await AnimateCameraAsync(from, to, true);
        }
        catch (Exception ex)
        {
            Trace.TraceError("Camera transition: {0}", ex);
            vm.SelectedCamera = camera;
        }
        finally
        {
            FocusedVideo.Opacity = 1;
            FocusedToolbar.Opacity = 1;
            FocusedSidebar.Opacity = 1;
            CameraTransitionFrame.IsVisible = false;
            CameraTransitionFrame.Opacity = 1;
            CameraTransitionImage.DataContext = null;
            cameraAnimating = false;
        }
    }

    private async void OnBackToCameras(object? sender, RoutedEventArgs e)
    {
        if (cameraAnimating || DataContext is not MainViewModel vm || vm.SelectedCamera is not { } camera)
            return;
        cameraAnimating = true;
        try
        {
            var from = InTransitionLayer(FocusedVideo);
            CameraTransitionImage.DataContext = camera;
            PlaceTransition(from);
            CameraTransitionFrame.Opacity = 1;
            CameraTransitionFrame.IsVisible = true;
            FocusedVideo.Opacity = 0;
            // Shrinks back to the recorded tile. With no recorded tile the target equals the
            // start, so the frame does not move.
            await AnimateCameraAsync(from, cameraTile ?? from, false);
            // The grid is restored only after the shrink, so it reappears under the overlay, and
            // the fade then reveals it.
            vm.BackCommand.Execute(null);
            await FadeTransitionAsync();
        }
        catch (Exception ex)
        {
            Trace.TraceError("Camera transition: {0}", ex);
            vm.BackCommand.Execute(null);
        }
        finally
        {
            CameraTransitionFrame.IsVisible = false;
            CameraTransitionFrame.Opacity = 1;
            CameraTransitionImage.DataContext = null;
            FocusedVideo.Opacity = 1;
            FocusedToolbar.Opacity = 1;
            FocusedSidebar.Opacity = 1;
            cameraAnimating = false;
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        // The monitor is fire-and-forget and stops when closing cancels usbMonitorStopping.
        _ = MonitorServiceUsbAsync();
        if (DataContext is MainViewModel vm)
            vm.Begin();
    }

    /// <summary>
    /// The first close request is cancelled so shutdown can run asynchronously. Further requests
    /// are ignored until the work is done, and then Close is called again with mayClose set, which
    /// lets it through.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs e)
    {
        if (mayClose)
            return;
        e.Cancel = true;
        if (closing)
            return;
        closing = true;
        usbMonitorStopping.Cancel();
        settingsWindow?.StopSession();
        // Disabling the window blocks input during shutdown. The finally block closes the window
        // even if CloseAsync throws.
        IsEnabled = false;
        try
        {
            if (DataContext is MainViewModel vm)
                await vm.CloseAsync();
        }
        finally
        {
            mayClose = true;
            Close();
        }
    }

    /// <summary>
    /// Each pass scans for devices on the thread pool and updates the status text and settings
    /// button. Then it either holds the pause while the device stays attached, or resumes automatic
    /// work and waits for a change.
    /// </summary>
    private async Task MonitorServiceUsbAsync()
    {
        while (!usbMonitorStopping.IsCancellationRequested)
        {
            string[] devices;
            try
            {
                devices = await Task.Run(() => UsbDevices.Find("0001"),
                    usbMonitorStopping.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                Trace.TraceError("USB monitor: {0}", exception);
                // A failed scan counts as no devices, so automatic USB work is resumed below.
                devices = [];
            }

            usbConnection.Update(devices);
            UsbConnectionText.Text = usbConnection.Label;
            UsbSettingsButton.IsEnabled = usbConnection.Available;
            if (usbConnection.Available)
            {
                // If the view model refuses to pause, the pass waits 2 seconds and then scans
                // again.
                if (DataContext is MainViewModel vm && !await vm.PauseAutomaticUsbAsync())
                {
                    try { await Task.Delay(2000, usbMonitorStopping.Token); }
                    catch (OperationCanceledException) { return; }
                    continue;
                }

                try
                {
                    string[] current;
                    // Polls once a second until the scan no longer shows exactly that one device.
                    // The loop then restarts and evaluates the new state.
                    do
                    {
                        await Task.Delay(1000, usbMonitorStopping.Token);
                        current = await Task.Run(() => UsbDevices.Find("0001"),
                            usbMonitorStopping.Token);
                    } while (current.Length == 1 && current[0] == usbConnection.Device);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception exception)
                {
                    Trace.TraceError("USB monitor: {0}", exception);
                }
                continue;
            }

            // No usable device, so automatic USB handling may resume while this waits for a
            // change.
            if (DataContext is MainViewModel resume)
                await resume.ResumeAutomaticUsbAsync();
            bool added;
            try { added = await usbConnection.WaitForChangeAsync(usbMonitorStopping.Token); }
            catch (OperationCanceledException) { return; }
            // After a device is added, a pause is attempted right away. If it fails, the pass
            // waits 2 seconds before the next scan.
            if (added && DataContext is MainViewModel pause
                && !await pause.PauseAutomaticUsbAsync())
            {
                try { await Task.Delay(2000, usbMonitorStopping.Token); }
                catch (OperationCanceledException) { return; }
            }
        }
    }

    private async void OnUsbSettingsClick(object? sender, RoutedEventArgs e)
    {
        // settingsOpening prevents a second dialog while the first one is opening or shown.
        if (settingsOpening || !usbConnection.Available
                || DataContext is not MainViewModel vm)
            return;
        settingsOpening = true;
        UsbSettingsButton.IsEnabled = false;
        // Device and revision are captured before any await, so a connection change during the
        // pause can be detected afterwards.
        var device = usbConnection.Device;
        var revision = usbConnection.Revision;
        try
        {
            // The dialog needs automatic USB work paused first. If the view model refuses, a
            // status message asks the user to reopen settings.
            if (!await vm.PauseAutomaticUsbAsync())
            {
                UsbConnectionText.Text = "Автонастройка USB ещё занята регистратором. Повторно откройте настройки.";
                return;
            }
            var devices = await Task.Run(() => UsbDevices.Find("0001"));
            // A fresh scan must show exactly the captured device, with the revision unchanged.
            // Otherwise the dialog is not opened.
            if (revision != usbConnection.Revision || devices is not [ var selected ]
                    || selected != device)
            {
                UsbConnectionText.Text = "Подключение изменилось. Повторно откройте настройки.";
                return;
            }

            // Kept in a field so OnClosing can stop the session while the modal dialog is open.
            settingsWindow = new UsbSettingsWindow(device);
            await settingsWindow.ShowDialog(this);
        }
        catch (Exception exception)
        {
            UsbConnectionText.Text = "Не удалось открыть настройки: " + exception.Message;
        }
        finally
        {
            // The session is always stopped, and the button is re-enabled to match whether a
            // device is available at this moment.
            settingsWindow?.StopSession();
            settingsWindow = null;
            settingsOpening = false;
            UsbSettingsButton.IsEnabled = usbConnection.Available;
        }
    }
}
