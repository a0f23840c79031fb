using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using GalreLor.Core.LocalControl;
using GalreLor.Core.Rooms;
using Microsoft.Win32;

namespace GalreLor;

/// <summary>
/// The client's stored settings: values under HKCU\Software\GalreLor, the supporter licence in
/// the Windows Credential Manager, and the input rules of the settings dialog.
/// </summary>
internal static class UserSettings
{
    public const string DefaultServerHost = "tcp.rdpserver.example";
    public const int DefaultMainPort = 8888;
    public const int DefaultAudioPort = 8889;
    public const int DefaultChatSidebarWidth = 340;

    private const int MaxDisplayNameLength = 50;

    #region Loading

    public static string LoadDisplayName() => ReadString("DisplayName") ?? string.Empty;

    public static string? LoadMicrophoneDeviceName() => ReadString("MicrophoneDevice");

    public static string? LoadSpeakerDeviceName() => ReadString("SpeakerDevice");

    public static string? LoadCameraDeviceName() => ReadString("CameraDevice");

    public static string LoadServerHost() => ReadString("ServerHost") is { Length: > 0 } host ? host : DefaultServerHost;

    public static int LoadMainPort() => TryParsePort(ReadString("MainPort"), out int port) ? port : DefaultMainPort;

    public static int LoadAudioPort() => TryParsePort(ReadString("AudioPort"), out int port) ? port : DefaultAudioPort;

    public static string? LoadSupporterKey() => ReadCredential(LocalRoomRequestChannel.SupporterCredentialTarget);

    public static int LoadChatSidebarWidth() => int.TryParse(ReadString("ChatSidebarWidth"), out int width) && width is >= 200 and <= 1200
        ? width
        : DefaultChatSidebarWidth;

    /// <summary>
    /// The id of this installation, created on first use and kept from then on.
    /// </summary>
    public static Guid LoadClientInstallationId()
    {
        if (Guid.TryParse(ReadString("InstallationId"), out Guid id) && id != Guid.Empty)
        {
            return id;
        }

        id = Guid.NewGuid();
        WriteString("InstallationId", id.ToString());
        return id;
    }

    public static string LoadSpokenLanguage() => ReadString("SpokenLanguage") ?? string.Empty;

    public static bool LoadScreenViewFillPreferred() => ReadFlag("ScreenViewFill");

    public static bool LoadAutoAllowCommunicationPreferred() => ReadFlag("AutoAllowCommunication");

    public static bool LoadWebViewersAllowedPreferred() => ReadFlag("WebViewersAllowed");

    public static bool LoadGuestAutoSharePreferred() => ReadFlag("GuestAutoShare");

    public static bool LoadTermsAccepted() => ReadFlag("TermsAccepted");

    /// <summary>
    /// The names this licence reserved on one server, stored as "host:port/room" lines.
    /// </summary>
    public static IReadOnlyList<string> LoadReservedRoomNames(string serverHost, int mainPort)
    {
        string prefix = ReservedRoomPrefix(serverHost, mainPort);
        return ReadLines(LocalRoomRequestChannel.ReservedRoomNamesValue)
            .Where(line => line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Select(line => line[prefix.Length..])
            .ToList();
    }

    /// <summary>
    /// The stored owner secret as salted hash; both null when none is stored.
    /// </summary>
    public static (string? Hash, string? Salt) LoadOwnerSecret() => (ReadString("OwnerSecretHash"), ReadString("OwnerSecretSalt"));

    /// <summary>
    /// The licence the server at host and port last confirmed; null when none is cached.
    /// </summary>
    public static CachedServerLicenseInfo? LoadCachedServerLicense(string serverHost, int mainPort)
    {
        string? json = ReadString(CachedLicenseValue(serverHost, mainPort));
        try
        {
            return json is null ? null : JsonSerializer.Deserialize<CachedServerLicenseInfo>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static bool HasOwnerSecret() => !string.IsNullOrEmpty(ReadString("OwnerSecretHash"));

    #endregion

    #region Saving

    public static void Save(
        string displayName,
        string? microphoneDeviceName,
        string? speakerDeviceName,
        string? cameraDeviceName,
        string serverHost,
        int mainPort,
        int audioPort,
        string? supporterKey)
    {
        WriteString("DisplayName", displayName);
        WriteString("MicrophoneDevice", microphoneDeviceName);
        WriteString("SpeakerDevice", speakerDeviceName);
        WriteString("CameraDevice", cameraDeviceName);
        WriteString("ServerHost", serverHost);
        WriteString("MainPort", mainPort.ToString());
        WriteString("AudioPort", audioPort.ToString());
        if (string.IsNullOrWhiteSpace(supporterKey))
        {
            DeleteCredential(LocalRoomRequestChannel.SupporterCredentialTarget);
            WriteString(LocalRoomRequestChannel.SupporterKeyServerHostValue, null);
        }
        else
        {
            WriteCredential(LocalRoomRequestChannel.SupporterCredentialTarget, supporterKey);
            // The licence belongs to the server it was entered for.
            WriteString(LocalRoomRequestChannel.SupporterKeyServerHostValue, serverHost);
        }
    }

    public static void SaveSpokenLanguage(string language) => WriteString("SpokenLanguage", language);

    public static void SaveScreenViewFillPreferred(bool fill) => WriteFlag("ScreenViewFill", fill);

    public static void SaveAutoAllowCommunicationPreferred(bool allowed) => WriteFlag("AutoAllowCommunication", allowed);

    public static void SaveWebViewersAllowedPreferred(bool allowed) => WriteFlag("WebViewersAllowed", allowed);

    public static void SaveGuestAutoSharePreferred(bool autoShare) => WriteFlag("GuestAutoShare", autoShare);

    public static void SaveCachedServerLicense(string serverHost, int mainPort, CachedServerLicenseInfo license)
        => WriteString(CachedLicenseValue(serverHost, mainPort), JsonSerializer.Serialize(license));

    public static void SaveTermsAccepted() => WriteFlag("TermsAccepted", true);

    public static void SaveChatSidebarWidth(int width) => WriteString("ChatSidebarWidth", width.ToString());

    /// <summary>
    /// Replaces the reserved names stored for one server.
    /// </summary>
    public static void SaveReservedRoomNames(string serverHost, int mainPort, IEnumerable<string> roomIds)
    {
        string prefix = ReservedRoomPrefix(serverHost, mainPort);
        var lines = ReadLines(LocalRoomRequestChannel.ReservedRoomNamesValue)
            .Where(line => !line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Concat(roomIds.Select(roomId => prefix + roomId))
            .ToArray();
        using var key = Registry.CurrentUser.CreateSubKey(LocalRoomRequestChannel.ClientRegistryPath);
        key.SetValue(LocalRoomRequestChannel.ReservedRoomNamesValue, lines, RegistryValueKind.MultiString);
    }

    /// <summary>
    /// Stores a new owner secret as salted hash, or removes the stored one for null.
    /// </summary>
    public static void SaveOwnerSecret(string? ownerSecret)
    {
        if (string.IsNullOrEmpty(ownerSecret))
        {
            WriteString("OwnerSecretHash", null);
            WriteString("OwnerSecretSalt", null);
            return;
        }

        string salt = OwnerSecretHasher.GenerateSalt();
        WriteString("OwnerSecretHash", OwnerSecretHasher.Hash(ownerSecret, salt));
        WriteString("OwnerSecretSalt", salt);
    }

    /// <summary>
    /// Records where this client is installed, so other programs can start it.
    /// </summary>
    public static void SaveExecutablePath()
    {
        if (Environment.ProcessPath is { } path)
        {
            WriteString(LocalRoomRequestChannel.ExecutablePathValue, path);
        }
    }

    #endregion

    #region Input rules

    public static bool TryNormalizeDisplayName(string? value, out string displayName)
    {
        displayName = value?.Trim() ?? string.Empty;
        return displayName.Length is > 0 and <= MaxDisplayNameLength;
    }

    /// <summary>
    /// A host name or an IP address, without a protocol, path or port.
    /// </summary>
    public static bool TryNormalizeServerHost(string? value, out string serverHost)
    {
        serverHost = value?.Trim() ?? string.Empty;
        return Uri.CheckHostName(serverHost) is UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6;
    }

    public static bool TryParsePort(string? value, out int port)
    {
        return int.TryParse(value?.Trim(), out port) && port is >= 1 and <= 65535;
    }

    /// <summary>
    /// Only the form is checked here; whether the licence is valid is the server's decision.
    /// </summary>
    public static bool TryNormalizeSupporterKey(string? value, out string supporterKey)
    {
        supporterKey = value?.Trim() ?? string.Empty;
        return supporterKey.Length is >= 8 and <= 512
            && supporterKey.All(character => char.IsAsciiLetterOrDigit(character) || "-_.+/=".Contains(character));
    }

    public static bool TryNormalizeOwnerSecret(string? value, out string ownerSecret)
    {
        return RoomIdText.TryNormalizeRoomPassword(value, out ownerSecret);
    }

    #endregion

    #region Storage

    private static string CachedLicenseValue(string serverHost, int mainPort) => $"ServerLicense.{serverHost.ToLowerInvariant()}:{mainPort}";

    private static string ReservedRoomPrefix(string serverHost, int mainPort) => $"{serverHost}:{mainPort}/";

    private static string? ReadString(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(LocalRoomRequestChannel.ClientRegistryPath);
        return key?.GetValue(name) as string;
    }

    private static string[] ReadLines(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(LocalRoomRequestChannel.ClientRegistryPath);
        return key?.GetValue(name) as string[] ?? [];
    }

    /// <summary>
    /// Null removes the value.
    /// </summary>
    private static void WriteString(string name, string? value)
    {
        using var key = Registry.CurrentUser.CreateSubKey(LocalRoomRequestChannel.ClientRegistryPath);
        if (value is null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
        }
        else
        {
            key.SetValue(name, value, RegistryValueKind.String);
        }
    }

    private static bool ReadFlag(string name) => ReadString(name) == "1";

    private static void WriteFlag(string name, bool value) => WriteString(name, value ? "1" : "0");

    private const int CRED_TYPE_GENERIC = 1;
    private const int CRED_PERSIST_LOCAL_MACHINE = 2;
    private const int ERROR_NOT_FOUND = 1168;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public int Flags;
        public int Type;
        public string TargetName;
        public string? Comment;
        public long LastWritten;
        public int CredentialBlobSize;
        public IntPtr CredentialBlob;
        public int Persist;
        public int AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredWrite(ref CREDENTIAL credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);

    private static string? ReadCredential(string target)
    {
        if (!CredRead(target, CRED_TYPE_GENERIC, 0, out IntPtr pointer))
        {
            return null;
        }

        try
        {
            var credential = Marshal.PtrToStructure<CREDENTIAL>(pointer);
            return credential.CredentialBlobSize == 0
                ? null
                : Marshal.PtrToStringUni(credential.CredentialBlob, credential.CredentialBlobSize / 2);
        }
        finally
        {
            CredFree(pointer);
        }
    }

    private static void WriteCredential(string target, string secret)
    {
        byte[] blob = Encoding.Unicode.GetBytes(secret);
        IntPtr blobPointer = Marshal.AllocHGlobal(blob.Length);
        try
        {
            Marshal.Copy(blob, 0, blobPointer, blob.Length);
            var credential = new CREDENTIAL
            {
                Type = CRED_TYPE_GENERIC,
                TargetName = target,
                CredentialBlobSize = blob.Length,
                CredentialBlob = blobPointer,
                Persist = CRED_PERSIST_LOCAL_MACHINE,
                UserName = Environment.UserName
            };
            if (!CredWrite(ref credential, 0))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(blobPointer);
        }
    }

    private static void DeleteCredential(string target)
    {
        if (!CredDelete(target, CRED_TYPE_GENERIC, 0) && Marshal.GetLastWin32Error() != ERROR_NOT_FOUND)
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }
    }

    #endregion
}
