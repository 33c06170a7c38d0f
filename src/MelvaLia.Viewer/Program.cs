/*
 * Starts the Avalonia desktop app. With --self-check or --audio-self-check, it runs that SelfCheck
 * instead and returns its exit code.
 */
using Avalonia;
using System.Linq;

namespace MelvaLia.Viewer;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--self-check"))
        {
            return SelfCheck.Run();
        }

        if (args.Contains("--audio-self-check"))
            return SelfCheck.RunAudio();

        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
    }
}
