/*
 * Sets up Avalonia's headless app for every test and gives each StandIns instance a fresh
 * temporary folder. That folder becomes the working directory and is published through environment
 * variables. Helpers write the server's state file and media into it, measure played and talked
 * sound, and poll conditions. The working directory and the variables are process-wide, so
 * parallel test runs are turned off for the assembly.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Headless;
using MelvaLia.Viewer;
using SkiaSharp;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(MelvaLia.Tests.StandIns))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaLia.Tests;

// A fresh folder for the stand-ins' state: the server's state file, played sound, talk bodies,
// the USB device list and the A11 memory. The sound and device-list stand-ins in this process read
// the working directory; child processes get the paths through the environment.
public sealed class StandIns : IDisposable
{
    /// <summary>
    /// Headless drawing is off so Skia renders real pixels, which the tests read back from frames
    /// and map images.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public string Folder { get; } = Directory.CreateTempSubdirectory("melvalia-test-").FullName;
    public string Played => Path.Combine(Folder, "winmm-out.pcm");
    public string Devices => Path.Combine(Folder, "usb-devices.txt");
    public string Memory => Path.Combine(Folder, "a11-memory.bin");

    public StandIns()
    {
        // This call and the variables below change the whole process, which is why tests run one
        // at a time.
        Directory.SetCurrentDirectory(Folder);
        Environment.SetEnvironmentVariable("MELVALIA_SERVER_STATE", Path.Combine(Folder, "melvalia-server.json"));
        Environment.SetEnvironmentVariable("MELVALIA_USB_DEVICES", Devices);
        Environment.SetEnvironmentVariable("MELVALIA_A11_MEMORY", Memory);
        // Points the XDG data home into the folder, so backups land under data.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Folder, "data")).FullName);
        // An empty device list means nothing is plugged in.
        File.WriteAllText(Devices, "");
    }

    public void State(object state) => File.WriteAllText(Path.Combine(Folder, "melvalia-server.json"), JsonSerializer.Serialize(state));

    public string Put(string name, byte[] content)
    {
        File.WriteAllBytes(Path.Combine(Folder, name), content);
        // Returns only the name, which the state file then lists.
        return name;
    }

    public string Jpeg(string name, SKColor color)
    {
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(color);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Jpeg, 80);
        return Put(name, data.ToArray());
    }

    public static byte[] Tone(double seconds, double frequency = 440)
    {
        // 16000 samples per second at two bytes each: Tone(1) is 32000 bytes and Tone(2) is 64000,
        // with a peak of 8000.
        var pcm = new byte[(int)(seconds * 16000) * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(Math.Sin(2 * Math.PI * frequency * i / 16000) * 8000));
        return pcm;
    }

    public long PlayedBytes => File.Exists(Played) ? new FileInfo(Played).Length : 0;

    /// <summary>
    /// Empty talk files are not counted, so only talk that carried data shows.
    /// </summary>
    public string[] Talk(string prefix) => Directory.Exists(Path.Combine(Folder, "talk"))
        ? Directory.GetFiles(Path.Combine(Folder, "talk"), prefix + "*").Where(path => new FileInfo(path).Length > 0).ToArray()
        : [];

    // Three cameras: two online with frames and sound, one offline; the second one calls.
    public void ThreeCameras(object? groupAudio = null, string call = "call-1")
    {
        // Each call rewrites the whole state file, so ThreeCameras(call: "call-2") replaces the
        // earlier call id.
        State(new
        {
            devices = new object[]
            {
                new { id = "A11-0001", address = "192.0.2.50", frames = new[] { Jpeg("a.jpg", SKColors.Red), Jpeg("b.jpg", SKColors.Blue) }, audio = Put("cam.pcm", Tone(2)), battery = 80 },
                new { id = "A11-0002", address = "192.0.2.51", frames = new[] { Jpeg("c.jpg", SKColors.Green) }, audio = "cam.pcm", call, callAudio = Put("call.pcm", Tone(1, 550)) },
                new { id = "A11-0003", address = "192.0.2.52", online = false }
            },
            groupAudio
        });
    }

    /// <summary>
    /// Checks every 50 ms and throws a TimeoutException naming what was awaited once the deadline
    /// passes.
    /// </summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("Не дождались: " + what);
            await Task.Delay(50);
        }
    }

    public void Dispose()
    {
        // Moves the working directory out of the folder before deleting it, and ignores an
        // IOException from files still held open.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
