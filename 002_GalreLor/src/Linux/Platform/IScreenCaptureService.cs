using System.Threading;
using System.Threading.Tasks;

namespace GalreLor.Linux.Platform
{
    /// <summary>
    /// Screen source for the remote session; check IsAvailable before capturing.
    /// </summary>
    internal interface IScreenCaptureService
    {
        bool IsAvailable { get; }
        string AvailabilityMessage { get; }
        /// <summary>
        /// Returns one screen frame encoded as JPEG bytes.
        /// </summary>
        Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken);
    }
}
