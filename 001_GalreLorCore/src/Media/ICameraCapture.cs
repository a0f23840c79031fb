/*
 * A camera source with asynchronous disposal that reports its availability and captures single
 * frames as JPEG bytes.
 */
namespace GalreLor.Core.Media;

public interface ICameraCapture : IAsyncDisposable
{
    bool IsAvailable { get; }
    string AvailabilityMessage { get; }
    Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken);
}
