/*
 * Holds an immutable snapshot of session settings as a record: server address and ports, identity
 * and room credentials, window bounds, mute and device choices, and which process's sound to
 * share; equality compares every property by value.
 */
using System;

namespace GalreLor;

internal sealed record ElevatedRestartState
{
    /// <summary>
    /// These strings default to empty, but SupporterKey, the demo room fields, SoundLabel and
    /// SoundExecutable have no initializer and stay null unless set.
    /// </summary>
    public string ServerHost { get; init; } = "";
    public int MainPort { get; init; }
    public int AudioPort { get; init; }
    public string DisplayName { get; init; } = "";
    public Guid InstallationId { get; init; }
    public string SupporterKey { get; init; }
    public string RoomId { get; init; } = "";
    public string RoomPin { get; init; } = "";
    public string DemoRoomId { get; init; }
    public string DemoRoomToken { get; init; }
    public Guid ControllerId { get; init; }
    public int Left { get; init; }
    public int Top { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public bool MicrophoneMuted { get; init; }
    public bool SpeakerMuted { get; init; }
    public string? MicrophoneDevice { get; init; }
    public string? SpeakerDevice { get; init; }
    public string? CameraDevice { get; init; }
    public bool CameraDesired { get; init; }
    /// <summary>
    /// Nullable, yet an unset value reads as an empty string rather than null.
    /// </summary>
    public string? SpokenLanguage { get; init; } = "";
    public bool ShareSound { get; init; }
    /// <summary>
    /// Zero when not set, like every int property here.
    /// </summary>
    public int SoundProcessId { get; init; }
    public bool SoundProcessTree { get; init; }
    public string SoundLabel { get; init; }
    public string SoundExecutable { get; init; }
    public bool InsecureConnection { get; init; }
}
