using System.Diagnostics;
using Xunit;

namespace GalreLor.Tests;

/// <summary>The command-line switches of the Linux client, run as the program itself.</summary>
public class LinuxProgramTests
{
    /// <summary>
    /// Runs the built Linux client through dotnet with the given switches and returns its exit code
    /// and both output streams. configure may change the start info, such as its environment,
    /// before the process starts.
    /// </summary>
    private static (int ExitCode, string Output, string Error) RunProgram(Action<ProcessStartInfo>? configure, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "GalreLor.Linux.dll"));
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);
        configure?.Invoke(startInfo);
        using var process = Process.Start(startInfo)!;
        // Standard error is read in the background while standard output is read to its end.
        // Reading both in turn could block if the child fills the pipe that is not being read.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    [Fact]
    public void Version_prints_the_version()
    {
        var (exitCode, output, _) = RunProgram(null, "--version");

        Assert.Equal(0, exitCode);
        Assert.Equal("GalreLor 1.2610.6.6-linux\n", output);
    }

    [Fact]
    public void Capture_test_grabs_the_X11_screen_as_a_jpeg()
    {
        var display = Environment.GetEnvironmentVariable("DISPLAY");
        // The capture needs an X display, so without one this test stops here with the hint.
        Assert.False(string.IsNullOrEmpty(display), "run the tests under xvfb-run");
        var path = Path.Combine(Path.GetTempPath(), $"capture-{Guid.NewGuid():N}.jpg");

        var (exitCode, output, error) = RunProgram(null, "--capture-test", path);

        Assert.True(exitCode == 0, error);
        var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal($"CAPTURE_BACKEND X11 {display} (ffmpeg x11grab)", lines[0]);
        var jpeg = File.ReadAllBytes(path);
        // The file is deleted before the size and header checks, so a failed check leaves no file
        // in the temp folder.
        File.Delete(path);
        Assert.Matches($@"^CAPTURE_OK {jpeg.Length} bytes in \d+ ms$", lines[1]);
        // A JPEG starts with FF D8, followed by the FF of the next marker.
        Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, jpeg[..3]);
    }

    [Fact]
    public void Capture_test_without_a_display_fails_with_the_reason()
    {
        // Removes DISPLAY only from the child's environment. The test process keeps its own.
        var (exitCode, output, error) = RunProgram(startInfo => startInfo.Environment.Remove("DISPLAY"), "--capture-test");

        Assert.NotEqual(0, exitCode);
        Assert.DoesNotContain("CAPTURE_OK", output);
        Assert.Contains("DISPLAY is not set", error);
    }

    /// <summary>
    /// A wpctl stand-in prints a status listing with a camera in its Video part; only the audio
    /// sink and source may be listed.
    /// </summary>
    [Fact]
    public void Audio_devices_lists_the_audio_sources_and_sinks_wpctl_reports()
    {
        var directory = Directory.CreateTempSubdirectory("wpctl-");
        var wpctl = Path.Combine(directory.FullName, "wpctl");
        File.WriteAllText(wpctl, """
            #!/bin/sh
            [ "$1" = status ] || exit 0
            cat <<'LIST'
            PipeWire 'pipewire-0' [0.3.65, root@vm, cookie:1]
             └─ Clients:
                    31. WirePlumber                         [0.3.65, root@vm, pid:3913]

            Audio
             ├─ Devices:
             │
             ├─ Sinks:
             │  *   36. test-sink                           [vol: 1.00]
             │
             ├─ Sources:
             │  *   39. test-source                         [vol: 1.00]
             │
             └─ Streams:

            Video
             ├─ Devices:
             │      50. Integrated Camera                   [v4l2]
             ├─ Sources:
             │  *   52. Integrated Camera (V4L2)
             └─ Streams:
            LIST
            """);
        File.SetUnixFileMode(wpctl, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var (exitCode, output, _) = RunProgram(
            startInfo => startInfo.Environment["PATH"] = directory.FullName + ":" + Environment.GetEnvironmentVariable("PATH"),
            "--audio-devices");
        directory.Delete(recursive: true);

        Assert.Equal(0, exitCode);
        // The camera source 52 from the Video part must not appear.
        Assert.Equal("AUDIO_INPUTS 1\nINPUT 39 test-source\nAUDIO_OUTPUTS 1\nOUTPUT 36 test-sink\n", output);
    }
}
