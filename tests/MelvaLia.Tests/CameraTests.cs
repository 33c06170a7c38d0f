/*
 * Runs MainViewModel against a real server process, fed by the three-camera state that StandIns
 * writes. It checks frames, pause, recording, sound, talk, calls, restarts and the opening
 * animation. StartAsync is the shared entry: it calls Begin, then waits until the status names the
 * first local address on port 6608 and two of the three cameras are online. DisposeAsync closes
 * the viewer after every test, so no server outlives its test, then removes the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using MelvaLia.Viewer;
using static MelvaLia.Tests.StandIns;
using Xunit;

namespace MelvaLia.Tests;

// Jobs 1 to 5 through MainViewModel on the server stand-in, as the window drives it.
public sealed class CameraTests : IAsyncLifetime
{
    private readonly StandIns standIns = new();
    private readonly MainViewModel viewer = new();

    private async Task StartAsync()
    {
        // Begin starts the server in the background. Both waits poll through Until and fail after
        // 20 seconds.
        viewer.Begin();
        await Until(() => viewer.Status.StartsWith("Сервер работает на " + ServerProcess.LocalAddresses()[0] + ":6608"), "сервер");
        await Until(() => viewer.CountLabel == "2 из 3 в сети", "камеры");
    }

    private CameraViewModel Camera(string id) => viewer.Cameras.Single(camera => camera.Id == id);

    [AvaloniaFact]
    public async Task StartShowsOnlineFramesAndCloseStopsServer()
    {
        standIns.ThreeCameras();
        await StartAsync();
        // Frames arrive from the two online cameras, while the offline one keeps its placeholder
        // and its no-connection status.
        await Until(() => Camera("A11-0001").Frame is not null && Camera("A11-0002").Frame is not null, "кадры");
        Assert.True(Camera("A11-0003").ShowPlaceholder);
        Assert.Equal("Нет связи", Camera("A11-0003").Status);
        await viewer.CloseAsync();
        Assert.Equal("Сервер остановлен", viewer.Status);
        using var probe = new TcpClient();
        await Assert.ThrowsAsync<SocketException>(() => probe.ConnectAsync("127.0.0.1", 8310));
    }

    [AvaloniaFact]
    public async Task SecondStartLeavesTheRunningServer()
    {
        // Uses ServerProcess directly, outside the view model.
        using var server = new ServerProcess();
        var host = ServerProcess.LocalAddresses()[0];
        await server.StartAsync(host, CancellationToken.None);
        // A second start on the same instance throws, while the first process keeps running and
        // still answers a groups request.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => server.StartAsync(host, CancellationToken.None));
        Assert.Equal("Сервер уже запущен.", again.Message);
        Assert.False(server.HasExited);
        Assert.NotNull(await server.GroupsAsync(CancellationToken.None));
        await server.StopAsync();
    }

    [AvaloniaFact]
    public async Task ServerExitInTheGridRestartsTheServer()
    {
        // Same three cameras, plus a one-second 880 Hz group tone.
        standIns.ThreeCameras(new { group = 1, file = standIns.Put("group.pcm", Tone(1, 880)) });
        await StartAsync();
        // Kills this process's children whose command line matches melvalia-server. The online
        // count must then change and come back with a running status, showing the viewer started a
        // new server.
        Process.Start("pkill", ["-P", Environment.ProcessId.ToString(), "-f", "melvalia-server"])!.WaitForExit();
        await Until(() => viewer.CountLabel != "2 из 3 в сети", "остановка сервера");
        await Until(() => viewer.CountLabel == "2 из 3 в сети" && viewer.Status.StartsWith("Сервер работает"), "перезапуск сервера");
    }

    [AvaloniaFact]
    public async Task PauseStopsFramesAndRecordingFollowsServer()
    {
        standIns.ThreeCameras();
        await StartAsync();
        var camera = Camera("A11-0001");
        // Waits for a first frame so the pause check compares against a real tag.
        await Until(() => camera.FrameTag is not null, "кадр");
        camera.TogglePauseCommand.Execute(null);
        await Until(() => camera.Paused, "пауза");
        var tag = camera.FrameTag;
        // While paused, the frame tag must not change for 1.5 seconds, and resuming must bring a
        // different one.
        await Task.Delay(1500);
        Assert.True(camera.Paused);
        Assert.Equal(tag, camera.FrameTag);
        camera.TogglePauseCommand.Execute(null);
        await Until(() => !camera.Paused && camera.FrameTag != tag, "новые кадры");
        // The Recording flag changes asynchronously, so each toggle is followed by a wait.
        camera.ToggleRecordingCommand.Execute(null);
        await Until(() => camera.Recording, "запись");
        camera.ToggleRecordingCommand.Execute(null);
        await Until(() => !camera.Recording, "остановка записи");
    }

    [AvaloniaFact]
    public async Task FocusedCameraPlaysSoundAndTalkReachesServer()
    {
        standIns.ThreeCameras();
        await StartAsync();
        viewer.SelectedCamera = Camera("A11-0001");
        // More than 16000 played bytes is over half a second of audio at Tone's rate of 16000
        // two-byte samples per second.
        await Until(() => standIns.PlayedBytes > 16000 && viewer.AudioStatus == "Звук выбранной камеры", "звук камеры");
        Assert.True(viewer.CanTalk);
        // Talk runs until StopTalk. After 1.5 seconds, exactly one non-empty talk file for this
        // camera must reach the folder.
        var talk = viewer.StartTalkAsync();
        await Task.Delay(1500);
        viewer.StopTalk();
        await talk;
        Assert.Equal("Микрофон выключен", viewer.TalkStatus);
        Assert.Single(standIns.Talk("talk-A11-0001"));
        viewer.BackCommand.Execute(null);
        Assert.True(viewer.IsGrid);
    }

    [AvaloniaFact]
    public async Task OpenedCameraMovesFromItsTileTowardsTheLargeView()
    {
        standIns.ThreeCameras();
        // A real 1400x900 window is shown so the tile has a layout position for the transition to
        // start from.
        var window = new MainWindow { DataContext = viewer, Width = 1400, Height = 900 };
        window.Show();
        // Finds the grid tile of A11-0002 by its video class and data context. It stays null until
        // the layout holds that camera.
        Button? Tile() => window.GetVisualDescendants().OfType<Button>().SingleOrDefault(button => button.Classes.Contains("video") && button.DataContext is CameraViewModel { Id: "A11-0002" });
        await Until(() => viewer.CountLabel == "2 из 3 в сети" && Tile() is not null, "камеры");
        var layer = window.FindControl<Canvas>("CameraTransitionLayer")!;
        var frame = window.FindControl<Border>("CameraTransitionFrame")!;
        var from = Tile()!.TranslatePoint(default, layer)!.Value;
        Tile()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(frame.IsVisible);
        // On every poll the moving frame's x must stay between 0 and the tile's start plus one
        // pixel, so it never jumps right of its origin. The transition is over once the frame
        // hides.
        await Until(() =>
        {
            Assert.InRange(frame.TranslatePoint(default, layer)!.Value.X, 0, from.X + 1);
            return !frame.IsVisible;
        }, "переход");
        Assert.Equal("A11-0002", viewer.SelectedCamera?.Id);
        await viewer.CloseAsync();
        window.Close();
    }

    [AvaloniaFact]
    public async Task AcceptedCallPlaysThenOpensMicrophoneAndRejectReachesServer()
    {
        standIns.ThreeCameras();
        await StartAsync();
        var caller = Camera("A11-0002");
        // A11-0002's state carries a call, so an incoming call appears on it.
        await Until(() => caller.HasIncomingCall, "вызов");
        caller.AcceptCallCommand.Execute(null);
        await Until(() => viewer.InCall && viewer.SelectedCamera == caller, "ответ");
        // After the call is accepted, one talk file with the call prefix must appear. The call
        // then ends and the viewer returns to the grid.
        await Until(() => standIns.Talk("call-talk-A11-0002").Length == 1, "микрофон вызова");
        await Until(() => !viewer.InCall && viewer.IsGrid, "конец вызова");
        await Until(() => !caller.HasIncomingCall, "вызов завершён на сервере");
        // Rewriting the state with a new call id raises a second call, which is declined this
        // time.
        standIns.ThreeCameras(call: "call-2");
        await Until(() => caller.HasIncomingCall, "второй вызов");
        caller.DeclineCallCommand.Execute(null);
        await Until(() => !caller.HasIncomingCall, "отклонение");
        Assert.False(viewer.InCall);
    }

    [AvaloniaFact]
    public async Task GridPlaysGroupSound()
    {
        standIns.ThreeCameras(new { group = 1, file = standIns.Put("group.pcm", Tone(1, 880)) });
        await StartAsync();
        // 32000 bytes is one second at Tone's format. No camera is selected, so the grid plays the
        // group sound.
        await Until(() => standIns.PlayedBytes >= 32000, "звук группы");
        Assert.Null(viewer.SelectedCamera);
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await viewer.CloseAsync();
        standIns.Dispose();
    }
}
