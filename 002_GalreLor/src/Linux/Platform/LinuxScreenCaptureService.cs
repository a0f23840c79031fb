using System.Diagnostics;
using GalreLor.Core.Media;

namespace GalreLor.Linux.Platform;

/// <summary>
/// Grabs the X11 screen named by DISPLAY as one JPEG per call, through ffmpeg's x11grab or, when
/// ffmpeg is missing, ImageMagick's import.
/// </summary>
internal sealed class LinuxScreenCaptureService : IScreenCaptureService, IScreenCapture
{
    /// <summary>
    /// DISPLAY and both tool paths are read once, when the service is created. A tool installed
    /// later, or a DISPLAY changed later, is not seen by this instance.
    /// </summary>
    private readonly string? _display = Environment.GetEnvironmentVariable("DISPLAY");
    private readonly string? _ffmpeg = ExecutableLocator.Find("ffmpeg");
    private readonly string? _import = ExecutableLocator.Find("import");

    /// <summary>
    /// Both a display and at least one of the two tools are needed. When both tools are found,
    /// ffmpeg is the one used.
    /// </summary>
    public bool IsAvailable => !string.IsNullOrEmpty(_display) && (_ffmpeg != null || _import != null);

    public string AvailabilityMessage =>
        string.IsNullOrEmpty(_display) ? "Screen capture needs an X11 display (DISPLAY is not set)."
        : IsAvailable ? "Screen capture: " + SessionDisplayName
        : "Screen capture needs ffmpeg or ImageMagick's import.";

    /// <summary>The display and the tool that grabs it, for example "X11 :99 (ffmpeg x11grab)".</summary>
    public string SessionDisplayName =>
        $"X11 {_display ?? "(none)"} ({(_ffmpeg != null ? "ffmpeg x11grab" : _import != null ? "ImageMagick import" : "no capture tool")})";

    public async Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken)
    {
        // Any caller, including the IScreenCapture path, gets the same availability message as the
        // exception text.
        if (!IsAvailable)
            throw new InvalidOperationException(AvailabilityMessage);

        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpeg ?? _import!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        if (_ffmpeg != null)
        {
            // Grab exactly one frame from the display as MJPEG and write it to stdout ("-"), so
            // the whole JPEG arrives on the redirected output.
            foreach (var argument in new[] { "-hide_banner", "-loglevel", "error", "-f", "x11grab", "-i", _display!,
                         "-frames:v", "1", "-c:v", "mjpeg", "-q:v", "5", "-f", "image2pipe", "-" })
                startInfo.ArgumentList.Add(argument);
        }
        else
        {
            // The root window covers the whole screen. "jpeg:-" makes import write JPEG to stdout
            // instead of to a file.
            foreach (var argument in new[] { "-display", _display!, "-window", "root", "jpeg:-" })
                startInfo.ArgumentList.Add(argument);
        }

        using var process = Process.Start(startInfo)
            ?? throw new InvalidOperationException(startInfo.FileName + " could not be started.");
        using var output = new MemoryStream();
        // stderr is read alongside the stdout copy. If the child filled the stderr pipe while only
        // stdout was drained, both sides would wait on each other.
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.StandardOutput.BaseStream.CopyToAsync(output, cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        var error = await errorTask;
        // On a non-zero exit any bytes already read are dropped, and the error text from stderr
        // goes into the exception.
        if (process.ExitCode != 0)
            throw new IOException($"{Path.GetFileName(startInfo.FileName)} exited with code {process.ExitCode}: {error.Trim()}");
        return output.ToArray();
    }

    /// <summary>Each capture is its own short-lived process, so nothing stays open.</summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
