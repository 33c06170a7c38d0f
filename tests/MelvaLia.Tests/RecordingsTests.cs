/*
 * Exercises RecordingsViewModel's static scan, grouping and JPEG splitting on files made in the
 * test folder. It then plays a generated clip through the view model, with sound. Record uses
 * ffmpeg to write an mp4 with a test pattern and a 500 Hz tone, and blocks until it finishes.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using MelvaLia.Viewer;
using Xunit;
using static MelvaLia.Tests.StandIns;

namespace MelvaLia.Tests;

// Job 8: recordings of Videos/MelvaLia Viewer by camera, played with their sound, paused and seeked.
public sealed class RecordingsTests : IDisposable
{
    private readonly StandIns standIns = new();
    private string Folder => Path.Combine(standIns.Folder, "videos");

    private string Record(string name, int seconds = 4)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, name);
        using var ffmpeg = Process.Start("ffmpeg", ["-loglevel", "error", "-y", "-f", "lavfi", "-i", $"testsrc2=size=160x120:rate=15:duration={seconds}",
            "-f", "lavfi", "-i", $"sine=frequency=500:duration={seconds}", "-shortest", "-pix_fmt", "yuv420p", path])!;
        ffmpeg.WaitForExit();
        return path;
    }

    [Fact]
    public void ScanTakesOnlyNamedRecordingsNewestFirstAndGroupsThemByCamera()
    {
        Directory.CreateDirectory(Folder);
        // Only mp4 names carrying a camera id, date and time are taken; the plain name, the
        // malformed date and the mkv are skipped. The order follows last write time (b at 1 h, c
        // at 2 h, a at 3 h), not the time in the name, which would give c, b, a.
        foreach (var (name, age) in new[] { ("MelvaLia-A11-0001-20261210-101500-a.mp4", 3), ("MelvaLia-A11-0001-20261210-111500-b.mp4", 1),
                     ("MelvaLia-A11-0002-20261210-121500-c.mp4", 2), ("other.mp4", 0), ("MelvaLia-A11-0003-2026-x.mp4", 0), ("MelvaLia-A11-0004-20261210-121500-c.mkv", 0) })
        {
            File.WriteAllBytes(Path.Combine(Folder, name), [1]);
            File.SetLastWriteTime(Path.Combine(Folder, name), DateTime.Now.AddHours(-age));
        }
        var files = RecordingsViewModel.Scan(Folder);
        // The range [^5..^4] picks the letter just before ".mp4".
        Assert.Equal(["b", "c", "a"], files.Select(file => file.Path[^5..^4]));
        // A11-0001 comes first because it holds the newest file, and its count is 2.
        var groups = RecordingsViewModel.GroupByCamera(files, _ => Task.CompletedTask);
        Assert.Equal(["A11-0001", "A11-0002"], groups.Select(group => group.CameraId));
        Assert.Equal("2", groups[0].CountLabel);
        // A missing folder gives an empty list rather than an error.
        Assert.Empty(RecordingsViewModel.Scan(Path.Combine(Folder, "missing")));
    }

    [Fact]
    public async Task JpegFramesSplitsAStreamAcrossReads()
    {
        // The stream opens with a stray end marker and puts a lone 0xD8 without 0xFF between the
        // frames. Both frames also hold 0xFF bytes inside, and the stream ends on an unfinished
        // frame, so only the two complete frames come out.
        byte[] first = [0xFF, 0xD8, 1, 0xFF, 2, 0xFF, 0xD9], second = [0xFF, 0xD8, 0xFF, 0xFF, 0xD9];
        var frames = new List<byte[]>();
        // OneByteStream returns at most one byte per read, so every two-byte marker is split
        // across reads.
        await foreach (var frame in RecordingsViewModel.JpegFrames(new OneByteStream([0xD9, 0xFF, .. first, 0, 0xD8, .. second, 0xFF, 0xD8, 7]), CancellationToken.None))
            frames.Add(frame);
        Assert.Equal([first, second], frames);
    }

    [AvaloniaFact]
    public async Task ClickPlaysWithSoundPauseHoldsAndSeekMoves()
    {
        Record("MelvaLia-A11-0001-20261210-101500-a.mp4");
        using var recordings = new RecordingsViewModel(Folder);
        recordings.Groups.Single().Entries.Single().OpenCommand.Execute(null);
        // Waits for playback past one second with a frame and more than half a second of played
        // sound.
        await Until(() => recordings.Playing && recordings.Frame is not null && recordings.Position > 1 && standIns.PlayedBytes > 16000, "воспроизведение");
        recordings.TogglePlaybackCommand.Execute(null);
        await Until(() => !recordings.Playing, "пауза");
        var paused = recordings.Position;
        // While paused, the position must hold still for 500 ms.
        await Task.Delay(500);
        Assert.Equal(paused, recordings.Position);
        recordings.SeekPosition = 3.5;
        recordings.SeekCommand.Execute(null);
        await Until(() => recordings.Position == 3.5 && recordings.Frame is not null, "перемотка");
        // A second recording for another camera shows up only after a refresh, as a second group.
        Record("MelvaLia-A11-0002-20261210-121500-b.mp4", 1);
        recordings.RefreshCommand.Execute(null);
        Assert.Equal(2, recordings.Groups.Count);
    }

    public void Dispose() => standIns.Dispose();

    private sealed class OneByteStream(byte[] data) : MemoryStream(data)
    {
        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default) => base.ReadAsync(buffer[..Math.Min(1, buffer.Length)], token);
    }
}
