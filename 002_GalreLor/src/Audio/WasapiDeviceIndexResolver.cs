using NAudio.CoreAudioApi;

namespace GalreLor.Audio;

/// <summary>
/// Turns a configured audio device name into the ordinal the DSP expects, from the same
/// enumeration the capture and playback APIs use so the ordinals line up.
/// </summary>
internal static class WasapiDeviceIndexResolver
{
    internal static int ResolveMicrophoneIndex(string? configuredName) => Resolve(DataFlow.Capture, configuredName);

    internal static int ResolveSpeakerIndex(string? configuredName) => Resolve(DataFlow.Render, configuredName);

    private static int Resolve(DataFlow direction, string? configuredName)
    {
        // An empty name selects the default device, -1.
        if (string.IsNullOrWhiteSpace(configuredName))
        {
            return VoiceCaptureInterop.DefaultDeviceIndex;
        }

        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var devices = enumerator.EnumerateAudioEndPoints(direction, DeviceState.Active);

            var target = configuredName.Trim();
            // Positions count only active devices, in enumeration order. The first name that
            // equals the target or starts with it wins, ignoring case, even if a later device
            // matches exactly.
            for (var index = 0; index < devices.Count; index++)
            {
                using var device = devices[index];
                var name = device.FriendlyName ?? string.Empty;
                if (name.Equals(target, StringComparison.OrdinalIgnoreCase)
                    || name.StartsWith(target, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
        }
        catch
        {
        }

        // No match, or any enumeration failure, falls back to the default device.
        return VoiceCaptureInterop.DefaultDeviceIndex;
    }
}
