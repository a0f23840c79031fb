namespace GalreLor.Linux.Platform;

/// <summary>
/// One PipeWire node as wpctl lists it: its object id, its display name and, once inspected, the
/// node name that pw-record and pw-play accept as target.
/// </summary>
internal sealed record PipeWireAudioDevice(string Id, string Name, string? NodeName);

/// <summary>Sources (microphones) and sinks (speakers) found by one discovery.</summary>
internal sealed record PipeWireAudioDevices(
    IReadOnlyList<PipeWireAudioDevice> Inputs,
    IReadOnlyList<PipeWireAudioDevice> Outputs);
