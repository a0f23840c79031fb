/*
 * Opens a DirectShow webcam lazily on the first capture and reuses one Mat for every read. Each
 * capture retries the read until a non-empty frame arrives, then encodes it as JPEG with the long
 * edge capped at 640 pixels. If opening fails, the object is marked unavailable and the capture
 * throws. DisposeAsync clears the device, so a later capture would open it again.
 */
using System.Runtime.Versioning;
using GalreLor.Core.Media;

namespace GalreLor.Media;

/// <summary>
/// Captures webcam frames through OpenCV/DirectShow.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsCameraCapture : ICameraCapture
{
    private readonly int _deviceIndex;
    private readonly int _jpegQuality;

    private OpenCvSharp.VideoCapture? _capture;
    private OpenCvSharp.Mat? _frame;

    public WindowsCameraCapture(int deviceIndex, int jpegQuality = 55)
    {
        _deviceIndex = deviceIndex;
        _jpegQuality = jpegQuality;
    }

    public bool IsAvailable { get; private set; } = true;
    public string? AvailabilityMessage { get; private set; }

    public async Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken)
    {
        EnsureOpened();

        // Cameras need a moment after opening before the first readable frame.
        for (var attempt = 1;; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Read overwrites the shared _frame. An empty frame counts as a failed attempt.
            if (_capture!.Read(_frame!) && !_frame!.Empty())
            {
                break;
            }

            // 15 attempts with 14 delays of 200 ms give up after about 2.8 seconds of waiting.
            if (attempt >= 15)
            {
                throw new InvalidOperationException("The camera did not deliver a frame.");
            }

            await Task.Delay(200, cancellationToken).ConfigureAwait(false);
        }

        return EncodeFrame(_frame!, _jpegQuality);
    }

    /// <summary>
    /// Opens the camera forcing the DirectShow backend.
    /// </summary>
    internal static OpenCvSharp.VideoCapture? OpenDevice(int deviceIndex)
    {
        var capture = new OpenCvSharp.VideoCapture(deviceIndex, OpenCvSharp.VideoCaptureAPIs.DSHOW);
        if (!capture.IsOpened())
        {
            capture.Dispose();
            return null;
        }

        // These are requests to the driver. EncodeFrame measures whatever size actually arrives.
        capture.Set(OpenCvSharp.VideoCaptureProperties.FrameWidth, 1280);
        capture.Set(OpenCvSharp.VideoCaptureProperties.FrameHeight, 720);
        return capture;
    }

    /// <summary>
    /// Encodes a BGR frame as JPEG, downscaling the long edge to a fixed bandwidth
    /// budget when needed.
    /// </summary>
    internal static byte[] EncodeFrame(OpenCvSharp.Mat frame, int jpegQuality)
    {
        var encodeParams = new[] { (int)OpenCvSharp.ImwriteFlags.JpegQuality, jpegQuality };
        const int maxLongEdge = 640;
        var longEdge = Math.Max(frame.Width, frame.Height);
        if (longEdge <= maxLongEdge)
        {
            OpenCvSharp.Cv2.ImEncode(".jpg", frame, out var bytes, encodeParams);
            return bytes;
        }

        // For example, a 1280×720 frame gives scale 0.5, so it is encoded at 640×360. Area
        // interpolation suits shrinking.
        var scale = (double)maxLongEdge / longEdge;
        using var resized = new OpenCvSharp.Mat();
        OpenCvSharp.Cv2.Resize(
            frame,
            resized,
            new OpenCvSharp.Size(
                Math.Max(1, (int)Math.Round(frame.Width * scale)),
                Math.Max(1, (int)Math.Round(frame.Height * scale))),
            interpolation: OpenCvSharp.InterpolationFlags.Area);
        OpenCvSharp.Cv2.ImEncode(".jpg", resized, out var scaledBytes, encodeParams);
        return scaledBytes;
    }

    private void EnsureOpened()
    {
        if (_capture is not null)
        {
            return;
        }

        var capture = OpenDevice(_deviceIndex);
        if (capture is null)
        {
            // Nothing shown resets this flag, so a failed open stays reported after the throw.
            IsAvailable = false;
            AvailabilityMessage = "The camera could not be opened.";
            throw new InvalidOperationException(AvailabilityMessage);
        }

        _capture = capture;
        _frame = new OpenCvSharp.Mat();
    }

    public ValueTask DisposeAsync()
    {
        // The device is released before the wrapper is disposed. Both fields are nulled, so a
        // second call does nothing.
        _capture?.Release();
        _capture?.Dispose();
        _capture = null;
        _frame?.Dispose();
        _frame = null;
        return ValueTask.CompletedTask;
    }
}
