/*
 * Declares a connection that identifies the local client and sends control messages and media
 * frames. It raises events for incoming control messages, incoming media frames and loss of the
 * connection.
 */
using QuavoVex;

namespace GalreLor.Core.Media;

public enum CameraCaptureStatus
{
    Idle,
    Starting,
    Sending,
    Error,
}

public interface IMediaTransport
{
    Guid LocalClientId { get; }
    bool IsConnected { get; }

    event Action<RalbeZo> ControlMessageReceived;
    event Action<ReadOnlyMemory<byte>> MediaFrameReceived;
    event Action<Exception> TransportLost;

    Task SendControlAsync(RalbeZo dto, CancellationToken cancellationToken = default);
    Task SendMediaFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default);
}
