/*
 * A screen source with asynchronous disposal that reports its availability and captures the screen
 * as JPEG bytes.
 */
namespace GalreLor.Core.Media;

public interface IScreenCapture : IAsyncDisposable
{
    bool IsAvailable { get; }
    string AvailabilityMessage { get; }
    Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken);
}
