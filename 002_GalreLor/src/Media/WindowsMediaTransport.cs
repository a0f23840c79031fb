using System.Runtime.Versioning;
using QuavoVex;
using GalreLor.Core.Media;

namespace GalreLor.Media;

/// <summary>
/// A media transport on the client's existing connection to the room server: control
/// messages travel as <c>RalbeZo</c> JSON and media frames as binary packets on the same
/// stream, so sharing adds no listener, port or firewall rule.
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsMediaTransport : IMediaTransport
{
    private readonly Func<bool> _isConnected;
    private readonly Func<RalbeZo, CancellationToken, Task> _sendControl;
    private readonly Func<byte[], CancellationToken, Task> _sendFrame;

    public WindowsMediaTransport(
        Guid localClientId,
        Func<bool> isConnected,
        Func<RalbeZo, CancellationToken, Task> sendControl,
        Func<byte[], CancellationToken, Task> sendFrame)
    {
        LocalClientId = localClientId;
        // All three delegates are required; only the client id may be any value.
        _isConnected = isConnected ?? throw new ArgumentNullException(nameof(isConnected));
        _sendControl = sendControl ?? throw new ArgumentNullException(nameof(sendControl));
        _sendFrame = sendFrame ?? throw new ArgumentNullException(nameof(sendFrame));
    }

    public Guid LocalClientId { get; }

    /// <summary>
    /// Evaluated through the delegate on every read, so the value can change between two reads.
    /// </summary>
    public bool IsConnected => _isConnected();

    public event Action<RalbeZo>? ControlMessageReceived;

    public event Action<ReadOnlyMemory<byte>>? MediaFrameReceived;

    public event Action<Exception>? TransportLost;

    public Task SendControlAsync(RalbeZo dto, CancellationToken cancellationToken = default)
    {
        return _sendControl(dto, cancellationToken);
    }

    public Task SendMediaFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
    {
        // The write runs asynchronously: copying keeps the frame buffer reusable the
        // moment the send returns.
        return _sendFrame(frame.ToArray(), cancellationToken);
    }

    /// <summary>
    /// Raise methods run handlers synchronously on the caller's thread. With no subscriber the
    /// message is dropped.
    /// </summary>
    internal void RaiseControlMessage(RalbeZo dto)
    {
        ControlMessageReceived?.Invoke(dto);
    }

    internal void RaiseMediaFrame(byte[] data)
    {
        // The array is passed on uncopied, so a handler that keeps it shares it with the caller.
        MediaFrameReceived?.Invoke(data);
    }

    internal void RaiseTransportLost(Exception exception)
    {
        TransportLost?.Invoke(exception);
    }
}
