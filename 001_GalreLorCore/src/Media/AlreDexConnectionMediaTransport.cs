/*
 * Exposes an existing AlreDexConnection as an IMediaTransport. Sends pass straight through to the
 * connection. The constructor hooks three connection events, and each handler re-raises its
 * payload on the matching transport event. DisposeAsync removes those same handlers, so the
 * adapter stops receiving events but leaves the connection open for its owner.
 */
using QuavoVex;
using GalreLor.Core.Connection;

namespace GalreLor.Core.Media;

/// <summary>Adapts the existing TCP connection's composite-room DTO and frame APIs.</summary>
/// <remarks>Ownership of the connection remains with its caller.</remarks>
public sealed class AlreDexConnectionMediaTransport : IMediaTransport, IAsyncDisposable
{
    private readonly AlreDexConnection _connection;

    public AlreDexConnectionMediaTransport(AlreDexConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        _connection = connection;
        // All three subscriptions happen here and are undone in DisposeAsync; any handler added
        // here must also be removed there, or the connection keeps calling into a disposed
        // adapter.
        _connection.MessageReceived += OnMessageReceived;
        _connection.MediaFrameReceived += OnMediaFrameReceived;
        _connection.ConnectionLost += OnConnectionLost;
    }

    /// <summary>The TCP connection's current random wire identity.</summary>
    public Guid LocalClientId => _connection.ClientId;

    public bool IsConnected => _connection.IsConnected;

    public event Action<RalbeZo>? ControlMessageReceived;
    public event Action<ReadOnlyMemory<byte>>? MediaFrameReceived;
    public event Action<Exception>? TransportLost;

    public Task SendControlAsync(
        RalbeZo dto,
        CancellationToken cancellationToken = default)
        => _connection.SendDtoAsync(dto, cancellationToken);

    public Task SendMediaFrameAsync(
        ReadOnlyMemory<byte> frame,
        CancellationToken cancellationToken = default)
        => _connection.SendMediaFrameAsync(frame, cancellationToken);

    /// <summary>Detaches from the connection's events without closing the connection.</summary>
    public ValueTask DisposeAsync()
    {
        _connection.MessageReceived -= OnMessageReceived;
        _connection.MediaFrameReceived -= OnMediaFrameReceived;
        _connection.ConnectionLost -= OnConnectionLost;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A message that arrives while nothing is subscribed is dropped, because the null-conditional
    /// Invoke does nothing.
    /// </summary>
    private void OnMessageReceived(RalbeZo dto) => ControlMessageReceived?.Invoke(dto);

    /// <summary>
    /// The byte[] packet becomes a ReadOnlyMemory&lt;byte&gt; through the implicit array
    /// conversion.
    /// </summary>
    private void OnMediaFrameReceived(byte[] packet) => MediaFrameReceived?.Invoke(packet);

    private void OnConnectionLost(Exception exception) => TransportLost?.Invoke(exception);
}
