namespace GalreLor.Core.Configuration;

/// <summary>
/// What the client remembers between runs: the server, the user's name and language, the last
/// room, the window geometry, the screen-view fill preference and the audio and camera devices.
/// </summary>
public sealed class ClientSettings
{
    public string ServerHost { get; set; } = "tcp.rdpserver.example";
    public int MainPort { get; set; } = 8888;
    public int AudioPort { get; set; } = 8889;
    public string DisplayName { get; set; } = string.Empty;
    public string SpokenLanguage { get; set; } = string.Empty;
    public string RoomId { get; set; } = string.Empty;
    /// <summary>Rooms joined before, the latest first; offered in the room box.</summary>
    public List<string> RecentRoomIds { get; set; } = [];
    /// <summary>Blank names leave the choice to the system default device.</summary>
    public string MicrophoneDeviceName { get; set; } = string.Empty;
    public string SpeakerDeviceName { get; set; } = string.Empty;
    public string CameraDeviceName { get; set; } = string.Empty;
    public bool ScreenViewFillPreferred { get; set; }
    /// <summary>Zero sizes and null positions mean nothing was saved yet.</summary>
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public int? WindowLeft { get; set; }
    public int? WindowTop { get; set; }
    public bool WindowMaximized { get; set; }
}
