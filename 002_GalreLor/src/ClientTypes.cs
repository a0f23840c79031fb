using System.Security.Cryptography;
using System.Text;

namespace GalreLor;

/// <summary>
/// The kind of an alert: it picks the window's icon, colour and caption.
/// </summary>
internal enum AlertKind
{
    Information,
    Warning,
    Error,
}

/// <summary>
/// The room-ID box's look: not in a room, alone in a room, or with others in it.
/// </summary>
internal enum RoomIdBoxState
{
    NotConnected,
    Connected,
    Occupied,
}

/// <summary>
/// One monitor in physical pixels, as offered for screen sharing.
/// </summary>
internal sealed record DisplayMonitor(int Index, string DeviceName, int Left, int Top, int Width, int Height, bool IsPrimary)
{
    /// <summary>
    /// The selection button's text, e.g. "Screen 2 (primary)" and "2560 × 1440" below it.
    /// </summary>
    public override string ToString()
    {
        return $"Screen {Index + 1}{(IsPrimary ? " (primary)" : string.Empty)}\n{Width} × {Height}";
    }
}

/// <summary>
/// The server's answer to a reservation request: the reserved names of this licence and the rooms
/// that carry a browser password.
/// </summary>
internal sealed record RoomNameReservationOutcome(
    bool Success,
    string? ErrorMessage,
    IReadOnlyList<string> ReservedRoomIds,
    IReadOnlyList<string> RoomIdsWithOwnerSecret);

/// <summary>
/// The server's answer to setting or removing a browser password.
/// </summary>
internal sealed record OwnerSecretOutcome(
    bool Success,
    string? ErrorMessage,
    IReadOnlyList<string> RoomIdsWithOwnerSecret);

/// <summary>
/// Salted hashing of the owner secret (browser password): only the hash and the salt leave the
/// machine, both as base64.
/// </summary>
internal static class OwnerSecretHasher
{
    private const int SaltBytes = 16;
    private const int HashBytes = 32;
    private const int Iterations = 100_000;

    public static string GenerateSalt()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(SaltBytes));
    }

    public static string Hash(string secret, string salt)
    {
        return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(
            Encoding.UTF8.GetBytes(secret), Convert.FromBase64String(salt), Iterations, HashAlgorithmName.SHA256, HashBytes));
    }
}

/// <summary>
/// Type bytes of the binary packets on the server connections.
/// </summary>
internal static class FrameData
{
    internal enum DataType : byte
    {
        /// <summary>[0x03][PCM] sent, [0x03][sender id][PCM] received on the audio channel.</summary>
        AUDIO = 3,
    }
}
