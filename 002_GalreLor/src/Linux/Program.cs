/*
 * Entry point that runs one of several command-line modes before falling back to the desktop UI.
 * Flags are checked in a fixed order: --version, then --capture-test, then --audio-devices. The
 * first flag present runs its mode and returns, so the Avalonia app starts only when none of them
 * is given. The diagnostic modes print tagged lines such as CAPTURE_OK or AUDIO_INPUTS to standard
 * output.
 */
using System.Diagnostics;
using Avalonia;
using GalreLor.Linux.Platform;

namespace GalreLor.Linux;

internal static class Program
{
    [STAThread]
    public static async Task Main(string[] args)
    {
        // Runs ahead of every mode below, including the diagnostic ones.
        CrashLogger.Install();
        if (args.Contains("--version", StringComparer.Ordinal))
        {
            Console.WriteLine("GalreLor 1.2610.6.6-linux");
            return;
        }
        // The argument right after --capture-test, if any, is an output path. For example,
        // "--capture-test out.jpg" saves the capture, while a final "--capture-test" with nothing
        // after it only times and checks it.
        var captureTestIndex = Array.IndexOf(args, "--capture-test");
        if (captureTestIndex >= 0)
        {
            var captureService = new LinuxScreenCaptureService();
            Console.WriteLine("CAPTURE_BACKEND " + captureService.SessionDisplayName);
            var stopwatch = Stopwatch.StartNew();
            var jpeg = await captureService.CaptureJpegAsync(CancellationToken.None);
            stopwatch.Stop();
            // The file is written before the format check, so a non-JPEG result is still saved
            // before the exception is thrown.
            if (args.Length > captureTestIndex + 1)
                await File.WriteAllBytesAsync(args[captureTestIndex + 1], jpeg);
            // A JPEG starts with the bytes FF D8 FF. Anything shorter than three bytes fails the
            // check without indexing past the end.
            var isJpeg = jpeg.Length >= 3 && jpeg[0] == 0xFF && jpeg[1] == 0xD8 && jpeg[2] == 0xFF;
            if (!isJpeg)
                throw new InvalidDataException("The capture test did not return a JPEG image.");
            Console.WriteLine($"CAPTURE_OK {jpeg.Length} bytes in {stopwatch.ElapsedMilliseconds} ms");
            return;
        }
        if (args.Contains("--audio-devices", StringComparer.Ordinal))
        {
            var devices = await PipeWireAudioDeviceService.DiscoverAsync(CancellationToken.None);
            Console.WriteLine($"AUDIO_INPUTS {devices.Inputs.Count}");
            foreach (var input in devices.Inputs)
                Console.WriteLine("INPUT " + input.Id + " " + input.Name);
            Console.WriteLine($"AUDIO_OUTPUTS {devices.Outputs.Count}");
            foreach (var output in devices.Outputs)
                Console.WriteLine("OUTPUT " + output.Id + " " + output.Name);
            return;
        }

        // Runs the UI until it shuts down; the exit code returned by the lifetime is not passed
        // back from Main.
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>
    /// UsePlatformDetect picks the windowing backend at run time, and LogToTrace sends Avalonia's
    /// logs to trace listeners.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
    }
}
