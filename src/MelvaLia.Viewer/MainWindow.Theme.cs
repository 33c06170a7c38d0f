/*
 * Animates the main window's zoom and fade frame by frame, polls for USB devices, and builds
 * shared icons, brushes and a font. Each animation object is filled in by its caller. It
 * reschedules itself through RequestAnimationFrame until its clock passes the duration, then
 * completes its TaskCompletionSource so an awaiting caller can resume. The USB loop repeats every
 * 750 ms until usbMonitorStopping is cancelled, refreshing usbConnection, the settings button and
 * the status text. Theme resources are created on each call and stored under fixed keys.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MelvaLia.Usb;

namespace MelvaLia.Viewer;

public partial class MainWindow : Window
{
  /// <summary>
  /// Moves cameraTransform from the from rectangle toward to, fading the focused toolbar and
  /// sidebar in when opening is true and out otherwise; every field must be set before the first
  /// OnFrame.
  /// </summary>
  sealed class CameraZoomAnimation
  {
    public Stopwatch clock = null!;
    public double duration;
    public Rect from;
    public Rect to;
    public MainWindow window = null!;
    public bool opening;
    public TaskCompletionSource completion = null!;

    internal void OnFrame(TimeSpan _)
    {
      double progress = Math.Clamp(clock.Elapsed.TotalMilliseconds / duration, 0, 1);
      // Smoothstep easing, 3p² − 2p³, so motion starts and ends slowly: progress 0.5 gives 0.5,
      // and 0.25 gives 0.15625.
      double eased = progress * progress * (3 - 2 * progress);
      double x = from.X + ((to.X - from.X) * eased);
      double y = from.Y + ((to.Y - from.Y) * eased);
      double w = from.Width + ((to.Width - from.Width) * eased);
      double h = from.Height + ((to.Height - from.Height) * eased);
      // Scale and offset are relative to from, so eased 0 gives the identity matrix and eased 1
      // maps from's size and position onto to.
      window.cameraTransform.Matrix = new Matrix(w / from.Width, 0, 0, h / from.Height, x - from.X, y - from.Y);
      // Opening keeps the panels hidden until 35% progress, then fades them in (progress 0.675
      // gives 0.5). Closing fades them out within the first 55% (0.275 gives 0.5).
      double opacity = opening ? Math.Clamp((progress - 0.35) / 0.65, 0, 1) : 1 - Math.Clamp(progress / 0.55, 0, 1);
      window.FocusedToolbar.Opacity = opacity;
      window.FocusedSidebar.Opacity = opacity;
      // No further frame is requested once finished, so SetResult runs once per run.
      if (progress >= 1)
      {
        completion.SetResult();
      }
      else
      {
        window.RequestAnimationFrame(OnFrame);
      }
    }
  }

  /// <summary>
  /// Fades CameraTransitionFrame from visible to transparent over a fixed 220 ms; at 110 ms the
  /// opacity is 0.5.
  /// </summary>
  sealed class TransitionFadeAnimation
  {
    public Stopwatch clock = null!;
    public MainWindow window = null!;
    public TaskCompletionSource completion = null!;

    internal void OnFrame(TimeSpan _)
    {
      double progress = Math.Clamp(clock.Elapsed.TotalMilliseconds / 220, 0, 1);
      window.CameraTransitionFrame.Opacity = 1 - progress;
      if (progress >= 1)
      {
        completion.SetResult();
      }
      else
      {
        window.RequestAnimationFrame(OnFrame);
      }
    }
  }

  private async Task MonitorUsbAsync()
  {
    do
    {
      try
      {
        // The device search runs on the thread pool so enumeration does not block the window.
        var (devices, alternatePresent) = await Task.Run(() =>
          (UsbDevices.Find("0001"), UsbDevices.Find("100F").Length != 0));
        // Revision is read before Update so that a change made by Update can be detected and
        // passed on to an open settings window.
        long revision = usbConnection.Revision;
        usbConnection.Update(devices, alternatePresent);
        // The button stays disabled while settings are opening, even if a device is available.
        UsbSettingsButton.IsEnabled = usbConnection.Available && !settingsOpening;
        UsbConnectionText.Text = usbConnection.Status;
        if (usbConnection.Revision != revision)
          settingsWindow?.DeviceDisconnected();
      }
      catch (Exception)
      {
        // Any failure is treated as no devices found, and the settings window is told as if the
        // device had gone away.
        usbConnection.Update(Array.Empty<string>(), false);
        UsbSettingsButton.IsEnabled = false;
        UsbConnectionText.Text = "Не удалось проверить USB-подключение.";
        settingsWindow?.DeviceDisconnected();
      }

      try
      {
        // Cancelling the token ends the wait at once and leaves the loop; otherwise the loop
        // condition is checked after the full delay.
        await Task.Delay(750, usbMonitorStopping.Token);
      }
      catch (OperationCanceledException)
      {
        break;
      }
    }
    while (!usbMonitorStopping.IsCancellationRequested);
  }

  // The window's code and GroupsView look these up by name, so they live at application level.
  private static void AddThemeResources(IResourceDictionary resources)
  {
    resources["IconCamera"] = ViewerTheme.VideoIcon();
    resources["IconMic"] = ViewerTheme.MicrophoneIcon();
    resources["IconRecord"] = ViewerTheme.RecordIcon();
    resources["IconPause"] = ViewerTheme.PauseIcon();
    resources["IconPlay"] = ViewerTheme.PlayIcon();
    resources["IconPhone"] = ViewerTheme.PhoneIcon();
    resources["Accent"] = ViewerTheme.AccentBrush();
    resources["Muted"] = ViewerTheme.MutedTextBrush();
    resources["Line"] = ViewerTheme.PanelBrush();
    resources["Mono"] = ViewerTheme.MonoFont();
  }

  /// <summary>
  /// Each method builds a new object on every call, so no two callers share an instance.
  /// </summary>
  private static class ViewerTheme
  {
    public static SolidColorBrush AccentBrush()
    {
      return new SolidColorBrush { Color = Color.FromUInt32(0xFF2EC4B6) };
    }

    public static SolidColorBrush BackgroundBrush()
    {
      return new SolidColorBrush { Color = Color.FromUInt32(0xFF06201D) };
    }

    public static SolidColorBrush MutedTextBrush()
    {
      return new SolidColorBrush { Color = Color.FromUInt32(0xFF97A3B3) };
    }

    public static SolidColorBrush PanelBrush()
    {
      return new SolidColorBrush { Color = Color.FromUInt32(0xFF242C37) };
    }

    public static FontFamily MonoFont()
    {
      // The names in the list are tried in order, and the avares Uri serves as the base for
      // resolving font sources.
      return new FontFamily(new Uri("avares://MelvaLia.Viewer/MainWindow.axaml"), "Cascadia Mono, Consolas");
    }

    public static StreamGeometry VideoIcon()
    {
      // Every icon uses coordinates between 0 and 24 and begins with the same two moves, M0 0 and
      // M24 24, before its drawn segments.
      return StreamGeometry.Parse("M0 0 M24 24 M15 10 L20 7 L20 17 L15 14 M5 6 H13 A2 2 0 0 1 15 8 V16 A2 2 0 0 1 13 18 H5 A2 2 0 0 1 3 16 V8 A2 2 0 0 1 5 6 Z");
    }

    public static StreamGeometry PauseIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M6 4.5 H10 V19.5 H6 Z M14 4.5 H18 V19.5 H14 Z");
    }

    public static StreamGeometry PlayIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M7 4.5 V19.5 L20 12 Z");
    }

    public static StreamGeometry RecordIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M12 5 A7 7 0 1 1 12 19 A7 7 0 1 1 12 5 Z");
    }

    public static StreamGeometry MicrophoneIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M12 3 A3 3 0 0 1 15 6 V11 A3 3 0 0 1 9 11 V6 A3 3 0 0 1 12 3 Z M5 11 A7 7 0 0 0 19 11 M12 18 V21");
    }

    public static StreamGeometry SpeakerIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M11 5 L6 9 H2 V15 H6 L11 19 Z M15.5 8.5 C17.5 10 17.5 14 15.5 15.5 M19 5 C22 8 22 16 19 19");
    }

    public static StreamGeometry BackIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M15 18 L9 12 L15 6");
    }

    public static StreamGeometry PhoneIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M5 4 H9 L11 9 L8.5 10.5 A11 11 0 0 0 13.5 15.5 L15 13 L20 15 V19 A2 2 0 0 1 18 21 A16 16 0 0 1 3 6 A2 2 0 0 1 5 4 Z");
    }

    public static StreamGeometry CloseIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M18 6 L6 18 M6 6 L18 18");
    }

    public static StreamGeometry PowerIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M9 2 V7 M15 2 V7 M6 7 H18 V12 A6 6 0 0 1 6 12 Z M12 18 V22");
    }

    public static StreamGeometry LayoutIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M4 4 H20 V10 H4 Z M4 14 H20 V20 H4 Z");
    }

    public static StreamGeometry WifiIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M2 9 A15 15 0 0 1 22 9 M5 12.5 A10 10 0 0 1 19 12.5 M8.5 16 A5 5 0 0 1 15.5 16 M12 19.5 L12 19.6");
    }

    public static StreamGeometry LensIcon()
    {
      return StreamGeometry.Parse("M0 0 M24 24 M12 3 A9 9 0 1 1 12 21 A9 9 0 1 1 12 3 Z M12 8 A4 4 0 1 1 12 16 A4 4 0 1 1 12 8 Z");
    }
  }
}
