namespace GalreLor;

using System;

/// <summary>
/// Cached policy payload confirmed by the server.
/// </summary>
internal sealed record CachedServerLicenseInfo(
    string LicensedTo,
    string State,
    DateTimeOffset ValidUntilUtc,
    DateTimeOffset ConfirmedAtUtc,
    int? MaxConcurrentRooms,
    int? MaxParticipantsPerRoom,
    int? MaxRoomDurationMinutes,
    int? RoomSlotCooldownMinutes);
