/*
 * Runs the viewer's two self-checks inside this process and the USB check as a separate dotnet
 * process, expecting exit code 0 from each.
 */
using System.Diagnostics;
using MelvaLia.Viewer;
using Xunit;

namespace MelvaLia.Tests;

// Jobs 11 and 12: the viewer's --self-check and --audio-self-check, and MelvaLia.UsbCheck.
public sealed class SelfCheckTests : IDisposable
{
    private readonly StandIns standIns = new();

    [Fact]
    public void ViewerSelfCheckPasses() => Assert.Equal(0, SelfCheck.Run());

    [Fact]
    public void AudioSelfCheckPlaysTheToneAndCapturesTheMicrophone()
    {
        // Exactly 32000 bytes must be played, the length of StandIns.Tone(1).
        Assert.Equal(0, SelfCheck.RunAudio());
        Assert.Equal(32000, standIns.PlayedBytes);
    }

    [Fact]
    public void UsbCheckRunsTheSettingsChecks()
    {
        var info = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "usbcheck", "MelvaLia.UsbCheck.dll")]) { RedirectStandardOutput = true };
        using var check = Process.Start(info)!;
        var output = check.StandardOutput.ReadToEnd();
        check.WaitForExit();
        Assert.Equal(0, check.ExitCode);
        Assert.Contains("Проверки настроек USB пройдены.", output);
    }

    public void Dispose() => standIns.Dispose();
}
