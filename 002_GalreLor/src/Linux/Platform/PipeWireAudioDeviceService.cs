using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GalreLor.Linux.Platform;

/// <summary>
/// Discovers PipeWire audio nodes and builds the arguments of the <c>pw-record</c> /
/// <c>pw-play</c> processes.
/// </summary>
internal static class PipeWireAudioDeviceService
{
    /// <summary>
    /// Which part of the wpctl status listing the parser is in; only lines inside Inputs or Outputs
    /// become devices.
    /// </summary>
    private enum DeviceSection
    {
        None,
        Inputs,
        Outputs
    }

    private static string? WpctlExecutable { get; } = ExecutableLocator.Find("wpctl");

    public static string? RecordExecutable { get; } = ExecutableLocator.Find("pw-record");

    public static string? PlayExecutable { get; } = ExecutableLocator.Find("pw-play");

    /// <summary>
    /// Discovery through wpctl is optional: without it no devices are found, but the record and
    /// play tools alone decide availability.
    /// </summary>
    public static bool IsAvailable => OperatingSystem.IsLinux() && RecordExecutable != null && PlayExecutable != null;

    public static string AvailabilityMessage =>
        IsAvailable
            ? "Audio: PipeWire (16 kHz, mono)"
            : "Audio requires the PipeWire tools pw-record and pw-play.";

    /// <summary>
    /// PipeWire offers a ready-made pair of echo-cancelling nodes when the module
    /// <c>libpipewire-module-echo-cancel</c> is loaded. Capture and playback then use these two
    /// nodes, which makes full-duplex conversation possible even through loudspeakers.
    /// </summary>
    private const string EchoCancelNodeMarker = "echo-cancel";

    /// <summary>
    /// Whether both ends are provided by the same echo-cancelling link. The acoustic echo of the
    /// loudspeaker is then removed by the sound server itself, so the client must not additionally
    /// duck the microphone.
    /// </summary>
    public static bool TryFindEchoCancelNodes(
        PipeWireAudioDevices devices,
        out PipeWireAudioDevice? source,
        out PipeWireAudioDevice? sink
    )
    {
        // The first matching node on each side is taken; with several echo-cancel links, source
        // and sink may come from different ones.
        source = devices.Inputs.FirstOrDefault(IsEchoCancelNode);
        sink = devices.Outputs.FirstOrDefault(IsEchoCancelNode);
        return source != null && sink != null;
    }

    private static bool IsEchoCancelNode(PipeWireAudioDevice device) =>
        device.Name.Contains(EchoCancelNodeMarker, StringComparison.OrdinalIgnoreCase);

    public static async Task<PipeWireAudioDevices> DiscoverAsync(
        CancellationToken cancellationToken = default
    )
    {
        // Missing wpctl, a failed start or a non-zero exit all give empty device lists rather than
        // an error, so streaming starts with no devices.
        if (WpctlExecutable == null)
            return new(Array.Empty<PipeWireAudioDevice>(), Array.Empty<PipeWireAudioDevice>());

        var startInfo = new ProcessStartInfo
        {
            FileName = WpctlExecutable,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        startInfo.ArgumentList.Add("status");

        using var process = new Process { StartInfo = startInfo };
        if (!process.Start())
            return new(Array.Empty<PipeWireAudioDevice>(), Array.Empty<PipeWireAudioDevice>());

        // Both pipes are drained at the same time as the exit is awaited, so a full stderr pipe
        // cannot stall wpctl.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        await Task
            .WhenAll(outputTask, errorTask, process.WaitForExitAsync(cancellationToken))
            .ConfigureAwait(false);
        if (process.ExitCode != 0)
            return new(Array.Empty<PipeWireAudioDevice>(), Array.Empty<PipeWireAudioDevice>());

        var inputs = new List<PipeWireAudioDevice>();
        var outputs = new List<PipeWireAudioDevice>();
        var section = DeviceSection.None;
        var inAudio = false;
        foreach (var rawLine in (await outputTask.ConfigureAwait(false)).Split('\n'))
        {
            var line = rawLine.Trim();
            // Top-level parts ("Audio", "Video", "Settings") start in the first column; only the
            // Audio part lists sound devices, the Video part has Sinks and Sources of its own.
            if (rawLine.Length > 0 && char.IsLetter(rawLine[0]))
            {
                inAudio = line == "Audio";
                section = DeviceSection.None;
                continue;
            }
            if (!inAudio)
                continue;
            // Header lines such as "├─ Sinks:" end with the section name; they are matched before
            // the generic tree-branch check below, which would otherwise reset the section.
            if (line.EndsWith("Sinks:", StringComparison.Ordinal))
            {
                section = DeviceSection.Outputs;
                continue;
            }
            if (line.EndsWith("Sources:", StringComparison.Ordinal))
            {
                section = DeviceSection.Inputs;
                continue;
            }

            // Any other branch header ending in a colon (for example Filters or Streams) leaves
            // the device sections, so its entries are not taken for devices.
            if (
                (line.StartsWith("├─", StringComparison.Ordinal)
                    || line.StartsWith("└─", StringComparison.Ordinal))
                && line.EndsWith(':')
            )
            {
                section = DeviceSection.None;
                continue;
            }

            // The untrimmed line is parsed; TryParseDevice skips the tree characters itself by
            // looking for the first digit.
            if (
                section == DeviceSection.None
                || !TryParseDevice(rawLine, out var device)
            )
            {
                continue;
            }

            (section == DeviceSection.Inputs ? inputs : outputs).Add(device);
        }

        // The listing only shows display names; the node name is what pw-record/pw-play need.
        var resolvedInputs = await Task.WhenAll(
                inputs.Select(device => ResolveNodeNameAsync(device, cancellationToken))
            )
            .ConfigureAwait(false);
        // Each device costs one wpctl inspect process; all of them run at once.
        var resolvedOutputs = await Task.WhenAll(
                outputs.Select(device => ResolveNodeNameAsync(device, cancellationToken))
            )
            .ConfigureAwait(false);
        return new(resolvedInputs, resolvedOutputs);
    }

    private static async Task<PipeWireAudioDevice> ResolveNodeNameAsync(
        PipeWireAudioDevice device,
        CancellationToken cancellationToken
    )
    {
        // Any failure other than cancellation keeps the device with a null NodeName, so it can
        // still be listed but not targeted.
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = WpctlExecutable!,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            startInfo.ArgumentList.Add("inspect");
            startInfo.ArgumentList.Add(device.Id);

            using var process = new Process { StartInfo = startInfo };
            if (!process.Start())
                return device;

            var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
            await Task
                .WhenAll(outputTask, errorTask, process.WaitForExitAsync(cancellationToken))
                .ConfigureAwait(false);

            foreach (var rawLine in (await outputTask.ConfigureAwait(false)).Split('\n'))
            {
                // The leading asterisk marks the default node in the inspect output and is dropped
                // before matching the key.
                var line = rawLine.Trim().TrimStart('*').Trim();
                if (!line.StartsWith("node.name = \"", StringComparison.Ordinal))
                    continue;

                // Only the closing quote is trimmed, so a value is taken as written between the
                // quotes.
                var nodeName = line["node.name = \"".Length..].TrimEnd('"');
                return string.IsNullOrWhiteSpace(nodeName) ? device : device with { NodeName = nodeName };
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }

        return device;
    }

    /// <summary>
    /// The client states the fixed format (16 kHz, mono, S16LE) carried by the audio connection.
    /// <c>--raw</c> is only passed when the installed pw-record/pw-play support it.
    /// </summary>
    public static void AddStreamArguments(ProcessStartInfo startInfo, string? targetNodeName)
    {
        // These values must match SampleRate, Channels and BytesPerSample in PipeWireAudioService
        // and the format of the audio connection.
        startInfo.ArgumentList.Add("--rate");
        startInfo.ArgumentList.Add(
            PipeWireAudioService.SampleRate.ToString(CultureInfo.InvariantCulture)
        );
        startInfo.ArgumentList.Add("--channels");
        startInfo.ArgumentList.Add(PipeWireAudioService.Channels.ToString(CultureInfo.InvariantCulture));
        startInfo.ArgumentList.Add("--format");
        startInfo.ArgumentList.Add("s16");
        if (RawModeSupported.Value)
            startInfo.ArgumentList.Add("--raw");
        startInfo.ArgumentList.Add("--latency");
        // Kept equal to PlaybackLatencyMilliseconds, which the microphone ducking window adds to
        // the playback time.
        startInfo.ArgumentList.Add(PipeWireAudioService.PlaybackLatencyMilliseconds.ToString(CultureInfo.InvariantCulture) + "ms");
        // A blank target leaves the choice of node to PipeWire's default.
        if (!string.IsNullOrWhiteSpace(targetNodeName))
        {
            startInfo.ArgumentList.Add("--target");
            startInfo.ArgumentList.Add(targetNodeName);
        }
        // "-" makes the tool read from stdin or write to stdout, where the service's pipes are
        // attached.
        startInfo.ArgumentList.Add("-");
    }

    /// <summary>
    /// Probes whether the installed <c>pw-record</c>/<c>pw-play</c> understand <c>--raw</c>.
    /// A failed probe assumes support.
    /// </summary>
    private static readonly Lazy<bool> RawModeSupported = new(() =>
    {
        // Only one of the tools is probed and the answer is used for both.
        var executable = PlayExecutable ?? RecordExecutable;
        if (executable == null)
            return false;

        try
        {
            using var process = Process.Start(
                new ProcessStartInfo
                {
                    FileName = executable,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    ArgumentList = { "--help" },
                }
            );
            // If the process cannot be observed, support is assumed, the same as a failed probe.
            if (process == null)
                return true;

            // The pw-* help pages can list more than ~4 KB of options on recent PipeWire releases,
            // which would otherwise fill the pipe and leave this process blocked until its timeout.
            var errorTask = process.StandardError.ReadToEndAsync();
            // Stderr is read in the background while stdout is read here, so neither pipe can fill
            // and block the help output.
            var output = process.StandardOutput.ReadToEnd() + errorTask.GetAwaiter().GetResult();
            // The wait is bounded; the outputs have already ended, so this only reaps the process.
            process.WaitForExit(2000);
            return output.Contains("--raw", StringComparison.Ordinal);
        }
        catch (Exception)
        {
            return true;
        }
    });

    private static bool TryParseDevice(string line, out PipeWireAudioDevice device)
    {
        // Callers must read device only when true is returned.
        device = null!;

        // Device lines look like " │  *   49. Display name   [vol: 1.00]".
        var idStart = -1;
        for (var index = 0; index < line.Length; index++)
        {
            if (!char.IsAsciiDigit(line[index]))
                continue;

            idStart = index;
            break;
        }

        if (idStart < 0)
            return false;

        // The id runs from the first digit up to the next dot; with no dot after it the line is
        // not a device.
        var idEnd = line.IndexOf('.', idStart);
        if (idEnd <= idStart)
            return false;

        var id = line[idStart..idEnd];
        var name = line[(idEnd + 1)..].Trim();
        // WirePlumber appends the node's relative volume as its own bracket, e.g.
        // "Eingebautes Audio Analog-Stereo   [vol: 0.98]". It is dynamic state, not part of the
        // device's identity, and would change with every volume keystroke.
        var volumeSeparator = name.LastIndexOf(" [", StringComparison.Ordinal);
        if (volumeSeparator >= 0)
            name = name[..volumeSeparator].TrimEnd();

        // A line with an id but no name is skipped.
        if (string.IsNullOrWhiteSpace(name))
            return false;

        device = new(id, name, null);
        return true;
    }
}
