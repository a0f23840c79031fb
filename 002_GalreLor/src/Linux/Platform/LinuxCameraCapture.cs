using System.Diagnostics;
using System.Text;
using GalreLor.Core.Media;

namespace GalreLor.Linux.Platform;

/// <summary>
/// Reads camera frames as JPEG through ffmpeg from the camera the settings name: a V4L2 device
/// path (blank means /dev/video0) or, for any other name, an ffmpeg lavfi source such as
/// "testsrc", which stands in for a camera on machines without one. ffmpeg runs from the first
/// capture until disposal, and the next capture after disposal starts it again.
/// </summary>
internal sealed class LinuxCameraCapture(string deviceName) : ICameraCapture
{
    private const string FramesPerSecond = "10";
    private readonly string _device = string.IsNullOrWhiteSpace(deviceName) ? "/dev/video0" : deviceName.Trim();
    private readonly string? _ffmpeg = ExecutableLocator.Find("ffmpeg");
    private Process? _process;
    private Stream? _output;

    private bool IsDevice => _device.StartsWith("/dev/", StringComparison.Ordinal);

    public bool IsAvailable => _ffmpeg != null && (!IsDevice || File.Exists(_device));

    public string AvailabilityMessage =>
        _ffmpeg == null ? "The camera needs ffmpeg."
        : IsAvailable ? "Camera: " + _device
        : $"The camera {_device} does not exist.";

    /// <summary>
    /// The next frame of ffmpeg's multipart JPEG stream: a boundary line, headers up to a blank
    /// line (one of them Content-length), the JPEG, and a line break.
    /// </summary>
    public async Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken)
    {
        if (!IsAvailable)
            throw new InvalidOperationException(AvailabilityMessage);
        if (_process is null)
            Start();

        var length = -1;
        for (var line = await ReadLineAsync(cancellationToken); line.Length > 0 || length < 0; line = await ReadLineAsync(cancellationToken))
        {
            if (line.StartsWith("Content-length:", StringComparison.OrdinalIgnoreCase))
                length = int.Parse(line["Content-length:".Length..]);
        }
        var jpeg = new byte[length];
        await _output!.ReadExactlyAsync(jpeg, cancellationToken);
        return jpeg;
    }

    public async ValueTask DisposeAsync()
    {
        var process = _process;
        _process = null;
        _output = null;
        if (process is null)
            return;
        process.Kill();
        await process.WaitForExitAsync();
        process.Dispose();
    }

    private void Start()
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = _ffmpeg!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // A test source is read at its own frame rate (-re), as a camera delivers frames.
        string[] input = IsDevice ? ["-f", "v4l2", "-i", _device] : ["-re", "-f", "lavfi", "-i", _device];
        foreach (var argument in (string[])["-hide_banner", "-loglevel", "error", .. input, "-an", "-r", FramesPerSecond,
                     "-vf", "scale='min(640,iw)':-2", "-c:v", "mjpeg", "-q:v", "5", "-f", "mpjpeg", "-"])
            startInfo.ArgumentList.Add(argument);
        _process = Process.Start(startInfo) ?? throw new InvalidOperationException("ffmpeg could not be started.");
        _output = new BufferedStream(_process.StandardOutput.BaseStream);
    }

    private async Task<string> ReadLineAsync(CancellationToken cancellationToken)
    {
        var line = new StringBuilder();
        var next = new byte[1];
        while (await _output!.ReadAsync(next, cancellationToken) == 1)
        {
            if (next[0] == '\n')
                return line.ToString().TrimEnd('\r');
            line.Append((char)next[0]);
        }
        // ffmpeg ended: its error output says why (an unknown device or source, a busy camera).
        var error = await _process!.StandardError.ReadToEndAsync(cancellationToken);
        throw new IOException($"The camera {_device} stopped delivering frames: {error.Trim()}");
    }
}
