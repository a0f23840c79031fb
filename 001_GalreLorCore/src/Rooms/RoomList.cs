using QuavoVex;

namespace GalreLor.Core.Rooms;

/// <summary>One entry in the unified saved and open room list.</summary>
/// <param name="RoomId">The canonical room identity.</param>
/// <param name="IsReserved">Whether this device has reserved the room.</param>
/// <param name="HasPassword">Whether this device holds a PIN for entry.</param>
/// <param name="State">Live presence and session relationship for this device.</param>
/// <param name="Participants">Current participants when the room is open; otherwise empty.</param>
/// <param name="WebViewersAllowed">Live web-viewer policy; always false when closed.</param>
public sealed record RoomListEntry(
    string RoomId,
    bool IsReserved,
    bool HasPassword,
    RoomListState State,
    IReadOnlyList<OwnedRoomParticipant> Participants,
    bool WebViewersAllowed = false);

/// <summary>Builds the room list for one selected device origin.</summary>
public static class RoomList
{
    /// <summary>
    /// Every ID comparison here is case-insensitive, so "Abc" and "abc" are the same room and only
    /// the first spelling seen is emitted.
    /// </summary>
    private static readonly StringComparer RoomIdComparer = StringComparer.OrdinalIgnoreCase;

    /// <summary>
    /// Combines device reservations, local PIN presence, and the open rooms.
    /// Reserved rows come first in reservation order, and
    /// open-only rooms follow in open-room order.
    /// </summary>
    public static IReadOnlyList<RoomListEntry> Build(
        IEnumerable<string> reservedRoomIds,
        IEnumerable<string> roomIdsWithPassword,
        IEnumerable<OwnedRoomInfo> openRooms,
        string? currentRoomId)
    {
        // Duplicate or differently cased IDs collapse in the set, and lookups through it ignore
        // case.
        var passwords = new HashSet<string>(roomIdsWithPassword, RoomIdComparer);
        // Materialised once because every row scans the open rooms again.
        var open = openRooms.ToList();
        var rows = new List<RoomListEntry>();
        // Shared across both loops so a reserved room that is also open appears once, as reserved,
        // in its reservation position.
        var emitted = new HashSet<string>(RoomIdComparer);

        foreach (var roomId in reservedRoomIds)
        {
            if (emitted.Add(roomId))
            {
                rows.Add(CreateEntry(roomId, isReserved: true, passwords, open, currentRoomId));
            }
        }

        foreach (var liveRoom in open)
        {
            if (emitted.Add(liveRoom.RoomId))
            {
                rows.Add(CreateEntry(liveRoom.RoomId, isReserved: false, passwords, open, currentRoomId));
            }
        }

        return rows;
    }

    /// <summary>Counts participants across all rows, excluding the local device's own participation.</summary>
    /// <param name="rows">An origin's current unified rows.</param>
    /// <param name="ownClientId">This device's current origin-scoped identity.</param>
    public static int CountOthers(IEnumerable<RoomListEntry> rows, Guid ownClientId)
        => rows.Sum(row => row.Participants.Count(participant => participant.ClientId != ownClientId));

    private static RoomListEntry CreateEntry(
        string roomId,
        bool isReserved,
        HashSet<string> withPassword,
        List<OwnedRoomInfo> open,
        string? currentRoomId)
    {
        var liveRoom = open.FirstOrDefault(room => RoomIdComparer.Equals(room.RoomId, roomId));
        // Being joined here takes precedence over Open and Closed; a null or empty current ID
        // never matches.
        var state = !string.IsNullOrEmpty(currentRoomId) && RoomIdComparer.Equals(roomId, currentRoomId)
            ? RoomListState.Current
            : liveRoom is null ? RoomListState.Closed : RoomListState.Open;
        return new RoomListEntry(
            roomId,
            isReserved,
            withPassword.Contains(roomId),
            state,
            liveRoom?.Participants ?? [],
            liveRoom?.WebViewersAllowed ?? false);
    }
}
