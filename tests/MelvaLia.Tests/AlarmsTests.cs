/*
 * Drives AlarmsViewModel directly and checks its filters, read marks, clip player, map tile and
 * camera hand-off. A callback logs each id the view model asks to mark as read, and a helper
 * builds alarms a given number of hours old. Each test gets a fresh StandIns folder and view
 * model, and both are disposed together at the end. The clip and map tests run on Avalonia's
 * headless app and need a local ffmpeg or HTTP listener.
 */
using System.Diagnostics;
using System.Net;
using Avalonia.Headless.XUnit;
using MelvaLia.Viewer;
using SkiaSharp;
using Xunit;
using static MelvaLia.Tests.StandIns;

namespace MelvaLia.Tests;

// Job 7: the alarm list's filters, read marks, clip selection and "open camera".
public sealed class AlarmsTests : IDisposable
{
    private readonly StandIns standIns = new();
    private readonly List<string> read = [];
    private readonly AlarmsViewModel alarms;

    /// <summary>
    /// The first callback records each id the view model asks to mark as read, so tests can count
    /// server calls. The second callback is ignored here.
    /// </summary>
    public AlarmsTests() => alarms = new(id => { read.Add(id); return Task.CompletedTask; }, _ => { });

    /// <summary>
    /// Alarms default to unseen with a pending clip and no path. Only the map test sets Latitude
    /// and Longitude, through a with-expression.
    /// </summary>
    private static AlarmInfo Alarm(string id, string device, string type, double hoursAgo, bool seen = false, string clip = "pending", string? path = null) =>
        new(id, device, type, "high", DateTimeOffset.Now.AddHours(-hoursAgo), seen, clip, path, null, null, null);

    /// <summary>
    /// Single throws if the id is missing or appears twice, so each lookup also proves the alarm is
    /// visible exactly once under the current filters.
    /// </summary>
    private AlarmEntry Entry(string id) => alarms.Groups.SelectMany(group => group.Entries).Single(entry => entry.Id == id);

    [Fact]
    public void FiltersNarrowByTypeAndPeriod()
    {
        // With the default period the ten-day-old alarm is left out, so three of the four show,
        // grouped by device A then B.
        alarms.Update([Alarm("sos", "A", "emergency", 1), Alarm("move", "A", "motion_detection", 30), Alarm("shake", "B", "vibration", 2), Alarm("old", "B", "emergency", 24 * 10)], ["A"]);
        Assert.Equal(["A", "B"], alarms.Groups.Select(group => group.DeviceId));
        Assert.Equal(3, alarms.Groups.Sum(group => group.Entries.Count));
        // "Другие" (others) keeps only the vibration alarm from this set.
        alarms.SelectedType = "Другие";
        Assert.Equal("shake", alarms.Groups.Single().Entries.Single().Id);
        alarms.SelectedType = "Все типы";
        // Thirty days brings back the alarm from 240 hours ago, giving all four.
        alarms.SelectedPeriod = "30 дней";
        Assert.Equal(4, alarms.Groups.Sum(group => group.Entries.Count));
        // "Сегодня" (today) drops the motion alarm from 30 hours ago.
        alarms.SelectedPeriod = "Сегодня";
        Assert.DoesNotContain("move", alarms.Groups.SelectMany(group => group.Entries).Select(entry => entry.Id));
        // No alarm here has the "Падение" type, so the list reports Empty.
        alarms.SelectedType = "Падение";
        Assert.True(alarms.Empty);
    }

    [Fact]
    public void SelectingAnUnseenAlarmMarksItRead()
    {
        alarms.Update([Alarm("sos", "A", "emergency", 1), Alarm("move", "A", "motion_detection", 2)], ["A"]);
        Assert.Equal(2, alarms.UnseenCount);
        // Opening an unseen alarm calls the callback once and clears its unseen mark, dropping the
        // count from 2 to 1.
        Entry("sos").OpenCommand.Execute(null);
        Assert.Equal(["sos"], read);
        Assert.Equal(1, alarms.UnseenCount);
        Assert.False(Entry("sos").Unseen);
        Assert.True(Entry("sos").IsSelected);
        // Reopening an alarm that is already read makes no second call.
        Entry("sos").OpenCommand.Execute(null);
        Assert.Single(read);
        // When the callback throws, its message lands in Error and the alarm stays unseen, so the
        // count is still 1.
        var failing = new AlarmsViewModel(_ => throw new IOException("Сервер недоступен"), _ => { });
        failing.Update([Alarm("sos", "A", "emergency", 1)], []);
        failing.Groups.Single().Entries.Single().OpenCommand.Execute(null);
        Assert.Equal("Сервер недоступен", failing.Error);
        Assert.Equal(1, failing.UnseenCount);
        failing.Dispose();
    }

    [AvaloniaFact]
    public async Task ReadyClipIsPlayedExpandedAndDroppedForAPendingOne()
    {
        var clip = Path.Combine(standIns.Folder, "clip.mp4");
        // Renders a three-second 160x120 test clip with ffmpeg and waits for it, so the first
        // alarm can point at a ready file.
        using (var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-y", "-f", "lavfi", "-i", "testsrc2=size=160x120:rate=15:duration=3", "-pix_fmt", "yuv420p", clip])!)
            ffmpeg.WaitForExit();
        alarms.Update([Alarm("sos", "A", "emergency", 1, true, "ready", clip), Alarm("move", "A", "motion_detection", 2, true)], ["A"]);
        // Toggling with nothing selected leaves the clip collapsed.
        alarms.ToggleClipCommand.Execute(null);
        Assert.False(alarms.ClipExpanded);
        Entry("sos").OpenCommand.Execute(null);
        Assert.True(alarms.HasClip);
        Assert.Equal(clip, alarms.ClipPlayer.Selected?.Path);
        await Until(() => alarms.ClipPlayer.Frame is not null, "кадр ролика");
        alarms.ToggleClipCommand.Execute(null);
        Assert.True(alarms.ClipExpanded);
        // Selecting an alarm whose clip is still pending clears the player, collapses the view and
        // shows the waiting message.
        Entry("move").OpenCommand.Execute(null);
        Assert.False(alarms.HasClip);
        Assert.False(alarms.ClipExpanded);
        Assert.Null(alarms.ClipPlayer.Selected);
        Assert.Equal("Ожидаем завершения записи на регистраторе…", alarms.ClipStatus);
    }

    [AvaloniaFact]
    public async Task MapMarksTheAlarmPointOnItsTile()
    {
        // Serves map tiles from a local listener. The environment variable points the map at it
        // with z, x and y placeholders.
        using var tiles = new HttpListener { Prefixes = { "http://127.0.0.1:8331/" } };
        tiles.Start();
        Environment.SetEnvironmentVariable("MELVALIA_MAP_TILES", "http://127.0.0.1:8331/{z}/{x}/{y}.png");
        string? asked = null;
        // Answers only the first request, remembering its path and returning a plain white
        // 256-pixel PNG, so any red in the frame comes from the marker.
        _ = Task.Run(async () =>
        {
            var context = await tiles.GetContextAsync();
            asked = context.Request.Url!.AbsolutePath;
            using var tile = new SKBitmap(256, 256);
            tile.Erase(SKColors.White);
            using var png = tile.Encode(SKEncodedImageFormat.Png, 100);
            await context.Response.OutputStream.WriteAsync(png.ToArray());
            context.Response.Close();
        });
        alarms.Update([Alarm("sos", "A", "emergency", 1, true) with { Latitude = 55.75, Longitude = 37.61 }], ["A"]);
        Entry("sos").OpenCommand.Execute(null);
        await Until(() => alarms.MapFrame is not null, "карта");
        // The path follows the standard Web Mercator tile scheme at zoom 16: x = floor((37.61 +
        // 180) / 360 × 65536) = floor(39614.69) = 39614.
        Assert.Equal("/16/39614/20488.png", asked);
        using var saved = new MemoryStream();
        alarms.MapFrame!.Save(saved);
        saved.Position = 0;
        using var map = SKBitmap.Decode(saved);
        // The checked column is consistent with the point's place inside the tile: 0.69 of 256
        // pixels is about 177.
        Assert.Equal(SKColors.Red, map.GetPixel(177, 153));
    }

    [Fact]
    public void OpenCameraOpensAnOnlineCameraLarge()
    {
        var viewer = new MainViewModel();
        try
        {
            // Device A is online and B is not, which decides whether an alarm can open its camera.
            viewer.Reconcile([new("A", "192.0.2.10", true, true, "", null, null, 1, "Основная", true, false, null, null),
                new("B", "192.0.2.11", false, false, "", null, null, 1, "Основная", true, false, null, null)]);
            viewer.Alarms.Update([Alarm("b", "B", "emergency", 1, true), Alarm("a", "A", "emergency", 2, true)], ["A"]);
            viewer.Alarms.Groups.Single(group => group.DeviceId == "B").Entries.Single().OpenCommand.Execute(null);
            Assert.False(viewer.Alarms.CanOpenCamera);
            viewer.Alarms.Groups.Single(group => group.DeviceId == "A").Entries.Single().OpenCommand.Execute(null);
            Assert.True(viewer.Alarms.CanOpenCamera);
            // The alarm list is shown first so the test can see the camera command switch back: it
            // selects camera A and turns ShowAlarms off.
            viewer.AlarmsCommand.Execute(null);
            viewer.Alarms.OpenCameraCommand.Execute(null);
            Assert.Equal("A", viewer.SelectedCamera?.Id);
            Assert.False(viewer.ShowAlarms);
        }
        finally { viewer.CloseAsync().GetAwaiter().GetResult(); }
    }

    public void Dispose()
    {
        alarms.Dispose();
        standIns.Dispose();
    }
}
