using System.Security.Cryptography;

namespace GalreLor.Core.Rooms;

/// <summary>Text normalization for user-entered room identifiers.</summary>
public static class RoomIdText
{
    /// <summary>Required length of a quick numeric room PIN.</summary>
    public const int PinLength = 4;

    /// <summary>Shortest accepted custom room password.</summary>
    public const int MinRoomPasswordLength = 8;

    /// <summary>Longest accepted custom room password.</summary>
    public const int MaxRoomPasswordLength = 32;

    /// <summary>
    /// Accepts the 1-32-character alphanumeric form and normalizes
    /// a spaced quick-PIN to its nine digits.
    /// </summary>
    public static bool TryNormalize(string value, out string roomId)
    {
        // A null input is treated as empty and then fails the length check below.
        var trimmed = value?.Trim() ?? string.Empty;
        // The spaced form "123 456 789" is 11 characters with spaces at 3 and 7; removing index 7
        // first keeps index 3 valid for the second removal.
        if (trimmed.Length == 11
            && trimmed[3] == ' '
            && trimmed[7] == ' ')
        {
            var compact = trimmed.Remove(7, 1).Remove(3, 1);
            // If the spaced text is not nine digits, it falls through and fails the alphanumeric
            // rule because of its spaces.
            if (compact.Length == 9 && compact.All(char.IsAsciiDigit))
            {
                roomId = compact;
                return true;
            }
        }

        roomId = trimmed;
        // Room IDs reuse the password maximum as their length cap: 1 to 32 ASCII letters or
        // digits.
        return roomId.Length is > 0 and <= MaxRoomPasswordLength
            && roomId.All(char.IsAsciiLetterOrDigit);
    }

    /// <summary>Formats a stored nine-digit quick PIN for display and editing.</summary>
    public static string FormatForDisplay(string roomId)
        => roomId.Length == 9 && roomId.All(char.IsAsciiDigit)
            ? $"{roomId[..3]} {roomId[3..6]} {roomId[6..]}"
            : roomId;

    /// <summary>Removes unsupported characters while typing and applies display spacing.</summary>
    public static string SanitizeEditorText(string value)
        => FormatForDisplay(new string((value ?? string.Empty).Where(char.IsAsciiLetterOrDigit)
            .Take(MaxRoomPasswordLength)
            .ToArray()));

    /// <summary>Maps a logical editor caret onto formatted quick-PIN display text.</summary>
    public static int DisplayCaretIndex(string displayText, int logicalCaretIndex)
    {
        // The caret is clamped to the count of letters and digits, so spaces never count as
        // logical positions.
        logicalCaretIndex = Math.Clamp(logicalCaretIndex, 0, displayText.Count(char.IsAsciiLetterOrDigit));
        if (displayText.Length == 11
            && displayText[3] == ' '
            && displayText[7] == ' ')
        {
            // Each group boundary passed adds one display space: logical 5 maps to 6, and logical
            // 7 maps to 9.
            return logicalCaretIndex switch
            {
                > 6 => logicalCaretIndex + 2,
                > 3 => logicalCaretIndex + 1,
                _ => logicalCaretIndex
            };
        }

        return logicalCaretIndex;
    }

    /// <summary>Creates a zero-padded four-digit quick room PIN.</summary>
    public static string GenerateRandomPin()
        => RandomNumberGenerator.GetInt32(0, 10_000).ToString("D4", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Indicates whether a user-entered quick PIN is either absent or exactly four digits.</summary>
    public static bool TryNormalizePin(string value, out string pin)
    {
        // All non-digits are dropped, so "12-34" becomes "1234"; an empty result counts as valid
        // and means no PIN.
        pin = new string((value ?? string.Empty).Where(char.IsAsciiDigit).ToArray());
        return pin.Length == 0 || pin.Length == PinLength;
    }

    /// <summary>Whether a custom room password satisfies the policy.</summary>
    public static bool TryNormalizeRoomPassword(string? value, out string password)
    {
        password = value?.Trim() ?? string.Empty;
        // Despite the alphanumeric room ID rule, a custom password must be digits only, 8 to 32
        // long.
        return password.Length >= MinRoomPasswordLength
            && password.Length <= MaxRoomPasswordLength
            && password.All(char.IsAsciiDigit);
    }

    /// <summary>Validation message for invalid room identity text.</summary>
    public static string InvalidRoomIdMessage =>
        $"Enter 1 to {MaxRoomPasswordLength} letters or digits. Spaces and special "
        + "characters are not allowed.";
}
