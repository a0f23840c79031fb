using NAudio.Wave;

namespace GalreLor;

/// <summary>
/// One selectable Windows microphone.
/// </summary>
internal sealed record AudioDeviceInfo(int DeviceNumber, string Name, string? PersistentName)
{
    /// <summary>
    /// Returns this value as its display string.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}

/// <summary>
/// Enumerates Windows audio-capture devices and resolves a saved device selection.
/// A selection is persisted by device name; <c>-1</c> always means the Windows default
/// device, and a name that is no longer present falls back to it as well.
/// </summary>
internal static class AudioDeviceService
{
    /// <summary>
    /// Gets the available microphones.
    /// </summary>
    public static IReadOnlyList<AudioDeviceInfo> GetMicrophones()
    {
        List<AudioDeviceInfo> microphones =
        [
            new(-1, "System default", null)
        ];

        for (var index = 0; index < WaveInEvent.DeviceCount; index++)
        {
            try
            {
                var productName = WaveInEvent.GetCapabilities(index).ProductName;
                // The product name serves as both the display name and the persisted key, so two
                // devices with the same name resolve to the first one.
                microphones.Add(new AudioDeviceInfo(index, productName, productName));
            }
            catch
            {
                // Device layout can change while a dialog is enumerating capture hardware.
            }
        }

        return microphones;
    }

    /// <summary>
    /// Gets the available speakers or playback endpoints.
    /// </summary>
    public static IReadOnlyList<AudioDeviceInfo> GetSpeakers()
    {
        List<AudioDeviceInfo> speakers =
        [
            new(-1, "System default", null)
        ];

        for (var index = 0; index < WaveOut.DeviceCount; index++)
        {
            try
            {
                var productName = WaveOut.GetCapabilities(index).ProductName;
                speakers.Add(new AudioDeviceInfo(index, productName, productName));
            }
            catch
            {
                // Device layout can change while a dialog is enumerating playback hardware.
            }
        }

        return speakers;
    }

    /// <summary>
    /// Resolves the stored microphone device number.
    /// </summary>
    public static int ResolveMicrophoneDeviceNumber(string? persistentName)
    {
        return ResolveDeviceNumber(GetMicrophones(), persistentName, defaultDeviceNumber: -1);
    }

    /// <summary>
    /// Resolves the stored speaker device number.
    /// </summary>
    public static int ResolveSpeakerDeviceNumber(string? persistentName)
    {
        return ResolveDeviceNumber(GetSpeakers(), persistentName, defaultDeviceNumber: -1);
    }

    private static int ResolveDeviceNumber(
        IReadOnlyList<AudioDeviceInfo> devices,
        string? persistentName,
        int defaultDeviceNumber)
    {
        if (string.IsNullOrWhiteSpace(persistentName))
        {
            return defaultDeviceNumber;
        }

        // The match ignores case and only compares entries with a persisted name, so "System
        // default" never matches; for example "USB Mic" finds "usb mic" at its current index, and
        // an unknown name returns -1.
        return devices.FirstOrDefault(device =>
            device.PersistentName != null
            && string.Equals(device.PersistentName, persistentName, StringComparison.OrdinalIgnoreCase))?.DeviceNumber
            ?? defaultDeviceNumber;
    }
}
