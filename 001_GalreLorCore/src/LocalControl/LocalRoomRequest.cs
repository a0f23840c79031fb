namespace GalreLor.Core.LocalControl;

/// <param name="ServerHost">Overrides the server host for a room join. Null uses the
/// host from the configuration file.</param>
/// <param name="MainPort">Overrides the server's main port for a room join. Null uses the
/// port from the configuration file.</param>
public sealed record LocalRoomRequest(
    string? RoomId,
    string? RoomPin,
    string? ServerHost = null,
    int? MainPort = null);
