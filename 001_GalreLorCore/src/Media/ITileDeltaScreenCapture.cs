/*
 * Extends screen capture with raw frames and with JPEG encoding of either a whole frame or one
 * rectangular region.
 */
using System.Buffers;

namespace GalreLor.Core.Media;

public interface ITileDeltaScreenCapture : IScreenCapture
{
    Task<RawScreenFrame> CaptureRawAsync(CancellationToken cancellationToken);
    byte[] EncodeJpeg(RawScreenFrame frame);
    byte[] EncodeRegionJpeg(RawScreenFrame frame, int x, int y, int width, int height);
}
