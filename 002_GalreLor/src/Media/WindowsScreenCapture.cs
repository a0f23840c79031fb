/*
 * Copies a screen rectangle into a bitmap, repairs key-coloured border pixels with the shared
 * SharingFrameRestorer, then optionally draws the overlay. The result is either encoded as JPEG or
 * returned as raw 32-bit rows for tile encoding. Both capture paths retry recoverable GDI errors:
 * after four consecutive failures they throw ScreenCaptureUnavailableException, while other errors
 * and cancellation propagate at once. The region can be changed from another thread, and each
 * capture takes one consistent snapshot of it under a lock.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using GalreLor.Core.Media;

namespace GalreLor.Media;

/// <summary>
/// Captures a screen region as JPEG with GDI <c>CopyFromScreen</c>. Recoverable
/// capture failures from sessions that cannot provide a desktop image right now
/// (the lock screen, a UAC prompt, a resolution change) are retried with a delay,
/// and sustained recoverable failures surface as
/// <see cref="ScreenCaptureUnavailableException"/> so the session can recover
/// instead of the viewer freezing on the last good frame.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsScreenCapture : ITileDeltaScreenCapture
{
    private const int RecoverableRetryDelayMs = 250;
    /// <summary>
    /// Three delays of 250 ms pass before the fourth failure ends the call, about 750 ms in all.
    /// </summary>
    private const int MaxConsecutiveRecoverableFailures = 4;

    private readonly int _jpegQuality;
    private readonly Action<Graphics, int, int>? _drawOverlay;

    private int _left;
    private int _top;
    private int _width;
    private int _height;

    private readonly object _regionLock = new();
    private readonly SharingFrameRestorer _frameRestorer = new();

    public WindowsScreenCapture(
        int left,
        int top,
        int width,
        int height,
        Action<Graphics, int, int>? drawOverlay = null,
        int jpegQuality = 50)
    {
        _left = left;
        _top = top;
        _width = width;
        _height = height;
        _drawOverlay = drawOverlay;
        _jpegQuality = jpegQuality;
    }

    /// <summary>
    /// Enumerates the installed encoders on every read.
    /// </summary>
    public bool IsAvailable => GetJpegEncoder() is not null;

    public string? AvailabilityMessage => IsAvailable ? null : "No JPEG encoder is available on this system.";

    /// <summary>
    /// Re-points the capture at a moved or resized viewer window.
    /// </summary>
    public void UpdateRegion(int left, int top, int width, int height)
    {
        // Updating all four fields under one lock stops a capture from mixing an old position with
        // a new size.
        lock (_regionLock)
        {
            _left = left;
            _top = top;
            _width = width;
            _height = height;
        }
    }

    public async Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken)
    {
        var consecutiveFailures = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return CaptureOnce();
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                // The counter is local, so each call starts again from zero and only failures
                // within one call count.
                if (++consecutiveFailures >= MaxConsecutiveRecoverableFailures)
                {
                    throw new ScreenCaptureUnavailableException(DescribeOutage(exception), exception);
                }

                await Task.Delay(RecoverableRetryDelayMs, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private byte[] CaptureOnce()
    {
        int left, top, width, height;
        lock (_regionLock)
        {
            left = _left;
            top = _top;
            width = _width;
            height = _height;
        }

        var encoder = GetJpegEncoder() ??
                      throw new InvalidOperationException("No JPEG encoder is available on this system.");

        // A zero or negative size makes the Bitmap constructor throw ArgumentException, which
        // IsRecoverable treats as a transient outage.
        using var bitmap = Grab(left, top, width, height);
        using var stream = new MemoryStream();
        using var encoderParams = new EncoderParameters(1);
        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, _jpegQuality);
        bitmap.Save(stream, encoder, encoderParams);
        return stream.ToArray();
    }

    public async Task<RawScreenFrame> CaptureRawAsync(CancellationToken cancellationToken)
    {
        var consecutiveFailures = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return CaptureRawOnce();
            }
            catch (Exception exception) when (IsRecoverable(exception))
            {
                if (++consecutiveFailures >= MaxConsecutiveRecoverableFailures)
                {
                    throw new ScreenCaptureUnavailableException(DescribeOutage(exception), exception);
                }

                await Task.Delay(RecoverableRetryDelayMs, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private RawScreenFrame CaptureRawOnce()
    {
        int left, top, width, height;
        lock (_regionLock)
        {
            left = _left;
            top = _top;
            width = _width;
            height = _height;
        }

        using var bitmap = Grab(left, top, width, height);
        // The frame is locked in the format the buffer states; Stride may exceed width × 4, and
        // the copy keeps it.
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height),
            ImageLockMode.ReadOnly, PixelFormat.Format32bppRgb);
        try
        {
            var pixels = new byte[data.Stride * height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            return new RawScreenFrame(width, height, data.Stride, pixels);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private Bitmap Grab(int left, int top, int width, int height)
    {
        // This constructor produces 32bpp ARGB, the layout the restorer locks.
        var bitmap = new Bitmap(width, height);
        try
        {
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(left, top, 0, 0, new System.Drawing.Size(width, height),
                    CopyPixelOperation.SourceCopy);
            }

            // The restorer keeps per-position colours between frames, so concurrent JPEG and raw
            // captures must not update it at the same time.
            lock (_frameRestorer)
            {
                _frameRestorer.Restore(bitmap);
            }

            // The ring border is drawn after sanitising so the outer border stays
            // visible in the outgoing screen share.
            if (_drawOverlay is not null)
            {
                using var graphics = Graphics.FromImage(bitmap);
                _drawOverlay(graphics, width, height);
            }

            return bitmap;
        }
        catch
        {
            // The caller never receives a bitmap on failure, so it is disposed here.
            bitmap.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Encodes a raw frame as JPEG.
    /// </summary>
    public byte[] EncodeJpeg(RawScreenFrame frame)
    {
        return EncodeRegionJpeg(frame, 0, 0, frame.Width, frame.Height);
    }

    /// <summary>
    /// Encodes a rectangle of a raw frame as an independent JPEG image.
    /// </summary>
    public byte[] EncodeRegionJpeg(RawScreenFrame frame, int x, int y, int width, int height)
    {
        // For example, with a 1920-wide frame, x = 1800 and width = 200 reach 2000 and are
        // rejected.
        if (x < 0 || y < 0 || width <= 0 || height <= 0 || x + width > frame.Width || y + height > frame.Height)
        {
            throw new ArgumentOutOfRangeException(nameof(x), "Region liegt außerhalb des Rohbilds.");
        }

        var encoder = GetJpegEncoder() ??
                      throw new InvalidOperationException("No JPEG encoder is available on this system.");
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
        var data = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
        try
        {
            for (var row = 0; row < height; row++)
            {
                // Rows are copied one by one because source and destination strides may differ.
                // Each source row starts at (y + row) × Stride + x × 4.
                Marshal.Copy(frame.PixelsBgra, (y + row) * frame.Stride + x * 4, IntPtr.Add(data.Scan0, row * data.Stride), width * 4);
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        using var stream = new MemoryStream();
        using var encoderParams = new EncoderParameters(1);
        encoderParams.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, _jpegQuality);
        bitmap.Save(stream, encoder, encoderParams);
        return stream.ToArray();
    }

    private static bool IsRecoverable(Exception exception)
    {
        // Win32Exception derives from ExternalException, which is also what GDI+ raises for a
        // failed screen copy or save.
        return exception is Win32Exception or ExternalException or ArgumentException;
    }

    private static string DescribeOutage(Exception exception)
    {
        // Trailing periods are trimmed so that the message reads cleanly inside the parentheses.
        return "The screen cannot be captured right now (" +
               exception.Message.TrimEnd('.') +
               ") - the lock screen, a UAC prompt or a display change usually holds the desktop.";
    }

    private static ImageCodecInfo? GetJpegEncoder()
    {
        return ImageCodecInfo.GetImageEncoders().FirstOrDefault(encoder => encoder.FormatID == System.Drawing.Imaging.ImageFormat.Jpeg.Guid);
    }

    /// <summary>
    /// Every bitmap and stream is per call, so there is nothing to release.
    /// </summary>
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
