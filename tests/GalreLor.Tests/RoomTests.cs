using GalreLor.Core.Rooms;
using QuavoVex;
using Xunit;

namespace GalreLor.Tests;

public class RoomTests
{
    [Fact]
    public void RoomIds_pins_and_passwords_are_normalized()
    {
        // Spaces are stripped. Nine digits are shown in groups of three.
        Assert.True(RoomIdText.TryNormalize(" 123 456 789 ", out var quick));
        Assert.Equal("123456789", quick);
        Assert.Equal("123 456 789", RoomIdText.FormatForDisplay(quick));
        Assert.False(RoomIdText.TryNormalize("12a 456 789", out _));
        // 33 characters is over the allowed length.
        Assert.False(RoomIdText.TryNormalize(new string('a', 33), out _));
        Assert.Equal("123 456 789", RoomIdText.SanitizeEditorText("1-2 3.45 6789"));
        // Seven digits before the caret plus the two group spaces put it at index 9.
        Assert.Equal(9, RoomIdText.DisplayCaretIndex("123 456 789", 7));

        Assert.True(RoomIdText.TryNormalizePin("12-34", out var pin));
        Assert.Equal("1234", pin);
        // An empty pin is accepted. A pin with fewer than four digits is not.
        Assert.True(RoomIdText.TryNormalizePin("", out _));
        Assert.False(RoomIdText.TryNormalizePin("123", out _));
        Assert.Matches("^[0-9]{4}$", RoomIdText.GenerateRandomPin());

        // Passwords are trimmed and must be digits only.
        Assert.True(RoomIdText.TryNormalizeRoomPassword(" 12345678 ", out var password));
        Assert.Equal("12345678", password);
        Assert.False(RoomIdText.TryNormalizeRoomPassword("1234567a", out _));
    }

    [Fact]
    public void RoomList_merges_reserved_and_open_rooms_case_insensitively()
    {
        var own = Guid.NewGuid();
        var open = new[]
        {
            new OwnedRoomInfo { RoomId = "ABC", Participants = { new OwnedRoomParticipant { ClientId = own }, new OwnedRoomParticipant { ClientId = Guid.NewGuid() } } },
            new OwnedRoomInfo { RoomId = "live" },
        };

        // Arguments are reserved ids, password-protected ids, then open rooms. Ids match
        // case-insensitively, and the reserved spelling wins ("abc" over "ABC").
        var rows = RoomList.Build(["abc", "Closed"], ["CLOSED"], open, currentRoomId: "Abc");

        Assert.Equal(["abc", "Closed", "live"], rows.Select(row => row.RoomId));
        Assert.Equal([RoomListState.Current, RoomListState.Closed, RoomListState.Open], rows.Select(row => row.State));
        Assert.True(rows[1].HasPassword);
        Assert.False(rows[2].IsReserved);
        // Of the participants in the open rooms, only those other than `own` are counted, which
        // gives 1.
        Assert.Equal(1, RoomList.CountOthers(rows, own));
    }
}
