/*
 * Captures microphone audio through a pw-record child process and plays received audio through a
 * pw-play child process, relaying both over an audio connection. ConnectAsync stores the device
 * names and opens the connection, then SetStreamingEnabledAsync starts or stops both processes
 * under a one-slot semaphore so that a start and a stop never interleave. Received PCM goes from
 * the connection's AudioReceived event into a bounded queue, and PlaybackLoopAsync drains that
 * queue into pw-play's stdin. CaptureLoopAsync reads fixed-size chunks from pw-record's stdout and
 * sends them. Without an echo-cancel node pair, loud received audio pushes a shared deadline
 * forward, and the capture loop discards microphone chunks until that deadline passes.
 */
using System.Diagnostics;
using System.Threading.Channels;
using GalreLor.Core.Audio;
using GalreLor.Core.Connection;
using GalreLor.Core.Media;

namespace GalreLor.Linux.Platform;

/// <summary>
/// Captures and plays back the conversation audio through PipeWire.
///
/// Both directions use 16 kHz mono (S16LE) and are exchanged over the dedicated audio
/// connection.
/// </summary>
internal sealed class PipeWireAudioService : IAsyncDisposable
{
    /// <summary>
    /// Besides being passed as --rate, this sets the byte rate used for the ducking window: 16000
    /// samples × 1 channel × 2 bytes is 32000 bytes per second, or 32 bytes per millisecond.
    /// </summary>
    internal const int SampleRate = 16000;
    internal const int Channels = 1;
    private const int BytesPerSample = 2;

    /// <summary>
    /// One 20 ms frame is 640 bytes. Capturing in 40 ms chunks halves the number of network
    /// writes while keeping only one extra frame of buffered microphone audio.
    /// </summary>
    private const int CaptureBufferMilliseconds = 40;

    /// <summary>
    /// 40 ms × 32 bytes per millisecond = 1280 bytes. The capture loop fills the buffer completely
    /// before sending, except for a final partial chunk at end of stream.
    /// </summary>
    private const int CaptureBufferSize = 1280;

    /// <summary>
    /// The <c>echo-cancel</c> PipeWire module removes its own playback signal from the captured
    /// audio inside the sound server. Loudspeaker output is then no reason to silence the
    /// microphone.
    /// </summary>
    private bool MicrophoneDuckingActive =>
        _echoSuppressionMode == EchoSuppressionMode.HalfDuplexDucking;

    /// <summary>
    /// Held while the loudspeaker carries someone else's voice. Any microphone input inside
    /// this window is echo and neither sent to the room nor shown as our own level.
    /// </summary>
    private long _micDuckedUntilTicks;

    /// <summary>
    /// Compared with the AudioLevelMeter.RootMeanSquare of each received chunk. Only chunks at or
    /// above this level start or extend the microphone ducking window, so quieter chunks are played
    /// without muting the microphone.
    /// </summary>
    private const int MicDuckRmsThreshold = 1000;

    /// <summary>
    /// Extra time the microphone stays ducked after received speech has been played, against
    /// the room's reverberation.
    /// </summary>
    private const int MicDuckHangoverMilliseconds = 250;

    /// <summary>
    /// The latency the playback stream asks PipeWire for.
    /// </summary>
    internal const int PlaybackLatencyMilliseconds = 100;

    /// <summary>
    /// Created once and reused across connect and disconnect, because its event handlers are
    /// attached only in the constructor.
    /// </summary>
    private readonly AlreDexAudioConnection _connection = new();
    /// <summary>
    /// Serializes StartStreamingAsync and StopStreamingAsync, the only methods that change the
    /// session fields below.
    /// </summary>
    private readonly SemaphoreSlim _streamingGate = new(1, 1);
    /// <summary>
    /// A non-null value marks an active streaming session. Start returns early while it is set, and
    /// Stop returns early while it is null.
    /// </summary>
    private CancellationTokenSource? _streamingCts;
    private Process? _captureProcess;
    private Process? _playbackProcess;
    private Task? _captureTask;
    private Task? _playbackTask;
    /// <summary>
    /// Read by OnAudioReceived on the connection's side. While it is false, received audio is
    /// dropped before it is measured or queued.
    /// </summary>
    private volatile bool _streaming;
    /// <summary>
    /// Checked for each captured chunk and reset to false by StopStreamingAsync, so every new
    /// session starts unmuted.
    /// </summary>
    private volatile bool _muted;

    /// <summary>
    /// When set, received audio is still measured for the room meters but is neither queued nor
    /// allowed to duck the microphone.
    /// </summary>
    private volatile bool _playbackMuted;
    private string _inputDeviceName = string.Empty;
    private string _outputDeviceName = string.Empty;
    /// <summary>
    /// Stays at ducking until a start finds the echo-cancel pair while using the default devices.
    /// </summary>
    private EchoSuppressionMode _echoSuppressionMode = EchoSuppressionMode.HalfDuplexDucking;
    /// <summary>
    /// Holds at most 64 chunks and drops the oldest when full, so TryWrite in OnAudioReceived never
    /// blocks if pw-play falls behind. Only the playback loop reads while streaming; the drains in
    /// start and stop run when no loop is reading.
    /// </summary>
    private readonly Channel<byte[]> _playbackQueue = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(64)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = false,
        }
    );

    /// <summary>
    /// The second argument is true for disconnects, failures and lines from a tool's stderr, and
    /// false for informational messages.
    /// </summary>
    public event Action<string, bool>? StatusChanged;

    /// <summary>
    /// Raised with the speaker id and RMS level of every chunk received while streaming, including
    /// when playback is muted.
    /// </summary>
    public event Action<Guid, int>? RoomAudioLevelMeasured;

    /// <summary>
    /// Raised only for chunks that are actually sent, so muted and ducked input shows no level.
    /// </summary>
    public event Action<int>? MicrophoneLevelMeasured;

    public bool IsConnected => _connection.IsConnected;
    public bool IsMuted => _muted;

    public void SetMuted(bool muted)
    {
        // Takes effect at the next captured chunk. The capture loop keeps reading while muted,
        // which keeps pw-record's pipe drained.
        _muted = muted;
    }

    public void SetPlaybackMuted(bool muted)
    {
        _playbackMuted = muted;
    }

    public PipeWireAudioService()
    {
        _connection.AudioReceived += OnAudioReceived;
        // The stop is started without being awaited, so the handler returns while the processes
        // are still being shut down.
        _connection.ConnectionLost += exception =>
        {
            StatusChanged?.Invoke(
                exception == null
                    ? "The audio channel was disconnected."
                    : $"The audio channel was disconnected: {exception.Message}",
                true
            );
            _ = StopStreamingAsync();
        };
    }

    public async Task ConnectAsync(
        string serverHost,
        int audioPort,
        string roomId,
        Guid clientId,
        string displayName,
        string inputDeviceName,
        string outputDeviceName,
        string audioSessionToken,
        CancellationToken cancellationToken = default
    )
    {
        // The names are read only at the next StartStreamingAsync, so a device change applies when
        // streaming is restarted. Empty names select the default devices.
        _inputDeviceName = inputDeviceName;
        _outputDeviceName = outputDeviceName;
        await _connection
            .ConnectAsync(
                serverHost,
                audioPort,
                roomId,
                clientId,
                displayName,
                audioSessionToken,
                cancellationToken
            )
            .ConfigureAwait(false);
        StatusChanged?.Invoke($"Audio channel connected on port {audioPort}.", false);
    }

    public async Task SetStreamingEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default
    )
    {
        if (enabled)
            await StartStreamingAsync(cancellationToken).ConfigureAwait(false);
        else
            await StopStreamingAsync().ConfigureAwait(false);
    }

    private async Task StartStreamingAsync(CancellationToken cancellationToken)
    {
        await _streamingGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Starting twice, or before the connection is up, does nothing and reports no status.
            if (_streamingCts != null || !_connection.IsConnected)
                return;

            // Discovery runs inside the gate, so a concurrent stop waits until the wpctl calls
            // have finished.
            var devices = await PipeWireAudioDeviceService
                .DiscoverAsync(cancellationToken)
                .ConfigureAwait(false);
            // Clears audio left over from an earlier session before new audio is queued.
            while (_playbackQueue.Reader.TryRead(out _)) { }

            _streamingCts = new CancellationTokenSource();
            var streamingCancellation = _streamingCts.Token;
            // Set before the processes start, so received audio is queued right away; the 64-chunk
            // bound limits what builds up before pw-play reads it.
            _streaming = true;

            // The echo-cancelling nodes are only used with the default devices; an explicit
            // device selection takes precedence.
            var useDefaults =
                string.IsNullOrWhiteSpace(_inputDeviceName)
                && string.IsNullOrWhiteSpace(_outputDeviceName);
            PipeWireAudioDevice? echoCancelSource = null;
            PipeWireAudioDevice? echoCancelSink = null;
            // Echo cancellation needs both names to be empty and both an echo-cancel source and
            // sink. With only the input name set, for example, the mode stays HalfDuplexDucking.
            var hasEchoCancellation =
                useDefaults
                && PipeWireAudioDeviceService.TryFindEchoCancelNodes(
                    devices,
                    out echoCancelSource,
                    out echoCancelSink
                );
            // EchoCanceller turns microphone ducking off; the sound server's echo cancellation takes
            // its place.
            _echoSuppressionMode = hasEchoCancellation
                ? EchoSuppressionMode.EchoCanceller
                : EchoSuppressionMode.HalfDuplexDucking;

            // A leftover ducking window must not carry into a session without microphone ducking.
            if (hasEchoCancellation)
            {
                // Without this reset, a deadline left from an earlier ducking session would still
                // be stored in the field.
                Interlocked.Exchange(ref _micDuckedUntilTicks, 0L);
                StatusChanged?.Invoke("Echo cancellation is active (full duplex).", false);
            }
            else if (useDefaults)
            {
                StatusChanged?.Invoke(
                    "Without the PipeWire module 'echo-cancel' only one side can speak at a time. See the README on how to enable it.",
                    false
                );
            }

            var playExecutable = PipeWireAudioDeviceService.PlayExecutable;
            // If a configured output name matches no device, ResolveTarget returns null and
            // pw-play is started without --target.
            if (playExecutable != null && devices.Outputs.Count > 0)
            {
                // The sink is non-null whenever TryFindEchoCancelNodes returned true, but its
                // NodeName can be null when wpctl inspect gave no node name. In that case no
                // --target is passed.
                var playTarget = hasEchoCancellation
                    ? echoCancelSink!.NodeName
                    : ResolveTarget(devices.Outputs, _outputDeviceName);
                // If this throws, the finally block still releases the gate and the exception
                // reaches the caller. _streamingCts stays set, so a later StopStreamingAsync tears
                // down whatever was already started.
                _playbackProcess = StartPipeWireProcess(
                    playExecutable,
                    isCapture: false,
                    playTarget
                );
                // Not awaited here; StopStreamingAsync takes the stored task and awaits it after
                // killing the process.
                _playbackTask = PlaybackLoopAsync(_playbackProcess, streamingCancellation);
            }
            else
            {
                StatusChanged?.Invoke(
                    "No PipeWire output device was found; audio playback is disabled.",
                    true
                );
            }

            var recordExecutable = PipeWireAudioDeviceService.RecordExecutable;
            if (recordExecutable != null && devices.Inputs.Count > 0)
            {
                var captureTarget = hasEchoCancellation
                    ? echoCancelSource!.NodeName
                    : ResolveTarget(devices.Inputs, _inputDeviceName);
                _captureProcess = StartPipeWireProcess(
                    recordExecutable,
                    isCapture: true,
                    captureTarget
                );
                _captureTask = CaptureLoopAsync(_captureProcess, streamingCancellation);
            }
            else
            {
                // Reported as informational because received audio still plays without a
                // microphone.
                StatusChanged?.Invoke(
                    "No microphone was found; incoming audio remains enabled.",
                    false
                );
            }
        }
        finally
        {
            _streamingGate.Release();
        }
    }

    private async Task StopStreamingAsync()
    {
        // Takes no token, so a stop always waits until any running start has finished.
        await _streamingGate.WaitAsync().ConfigureAwait(false);
        CancellationTokenSource? streamingCts;
        Process? stoppedCaptureProcess;
        Process? stoppedPlaybackProcess;
        Task? captureTask;
        Task? playbackTask;
        try
        {
            streamingCts = _streamingCts;
            if (streamingCts == null)
                return;

            // Cleared first so that OnAudioReceived stops queueing audio while the session shuts
            // down.
            _streaming = false;
            _muted = false;
            _streamingCts = null;

            stoppedCaptureProcess = _captureProcess;
            stoppedPlaybackProcess = _playbackProcess;
            captureTask = _captureTask;
            playbackTask = _playbackTask;

            _captureProcess = null;
            _playbackProcess = null;
            _captureTask = null;
            _playbackTask = null;

            // Cancelling before the kill lets the loops' catch filters treat the resulting
            // cancellation as expected instead of reporting it as a failure.
            streamingCts.Cancel();
            Terminate(stoppedCaptureProcess);
            Terminate(stoppedPlaybackProcess);
        }
        finally
        {
            _streamingGate.Release();
        }

        // Happens outside the gate: after Terminate the tasks wrap up within milliseconds, but a
        // hung pw-* process must not keep the next connection waiting.
        await AwaitStoppedTaskAsync(captureTask).ConfigureAwait(false);
        await AwaitStoppedTaskAsync(playbackTask).ConfigureAwait(false);

        // Disposed only after both loops have finished, because until then the loops still read
        // from or write to these processes' streams.
        stoppedCaptureProcess?.Dispose();
        stoppedPlaybackProcess?.Dispose();
        // Disposed last, once no loop is still watching its token.
        streamingCts.Dispose();

        // Drops audio that was queued between the stop beginning and the playback loop ending.
        while (_playbackQueue.Reader.TryRead(out _)) { }
    }

    public async Task DisconnectAsync()
    {
        // Streaming stops first, so the capture loop no longer sends over a connection that is
        // being closed.
        await StopStreamingAsync().ConfigureAwait(false);
        await _connection.DisconnectAsync().ConfigureAwait(false);
    }

    private async Task CaptureLoopAsync(
        Process process,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var source = process.StandardOutput.BaseStream;
            var buffer = new byte[CaptureBufferSize];

            while (!cancellationToken.IsCancellationRequested)
            {
                var offset = 0;
                // ReadAsync may return fewer bytes than requested. For example, reads of 512, 512
                // and 256 bytes reach an offset of 1280 and produce one send.
                while (offset < buffer.Length)
                {
                    var read = await source
                        .ReadAsync(buffer.AsMemory(offset), cancellationToken)
                        .ConfigureAwait(false);
                    // A read of 0 means pw-record's stdout ended. A partial chunk is still sent,
                    // and the next pass reads 0 at offset 0 and leaves the loop.
                    if (read == 0)
                        break;

                    offset += read;
                }

                if (offset == 0)
                {
                    if (!cancellationToken.IsCancellationRequested)
                        StatusChanged?.Invoke(
                            "Microphone capture ended unexpectedly; the room no longer hears you.",
                            true
                        );
                    break;
                }

                if (_muted)
                    continue;

                // Microphone input inside the ducking window of recent loudspeaker speech is the
                // speaker's own echo.
                if (
                    MicrophoneDuckingActive
                    && DateTime.UtcNow.Ticks < Interlocked.Read(ref _micDuckedUntilTicks)
                )
                    continue;

                // Measure the level of the signal as it is sent.
                MicrophoneLevelMeasured?.Invoke(AudioLevelMeter.RootMeanSquare(buffer.AsSpan(0, offset)));

                // Awaiting the send means a slow connection delays the next read, so the backlog
                // builds up in pw-record's pipe.
                await _connection
                    .SendPcmAsync(buffer.AsMemory(0, offset), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            StatusChanged?.Invoke($"Microphone capture stopped: {exception.Message}", true);
        }
    }

    private async Task PlaybackLoopAsync(
        Process process,
        CancellationToken cancellationToken
    )
    {
        try
        {
            var destination = process.StandardInput.BaseStream;
            // This wait returns false only if the writer is completed, which this class never
            // does. The loop therefore ends through cancellation or an exception.
            while (await _playbackQueue.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            {
                // Writes every chunk that is available, then flushes once per batch.
                while (_playbackQueue.Reader.TryRead(out var pcm))
                    await destination.WriteAsync(pcm, cancellationToken).ConfigureAwait(false);

                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception exception)
        {
            StatusChanged?.Invoke($"Audio playback stopped: {exception.Message}", true);
        }
    }

    private void OnAudioReceived(Guid speakerId, byte[] pcm)
    {
        if (!_streaming)
            return;

        // Levels are measured before mute is applied: they describe what the connection
        // receives, so other participants' meters work even when we suppress playback.
        var level = AudioLevelMeter.RootMeanSquare(pcm);
        RoomAudioLevelMeasured?.Invoke(speakerId, level);

        // Returning before the ducking step means the microphone is never silenced for audio that
        // is not being played.
        if (_playbackMuted)
            return;

        if (_playbackProcess != null && MicrophoneDuckingActive && level >= MicDuckRmsThreshold)
        {
            // Time until the sound server has played the last sample, then a short hangover
            // against the residual of a room reverb.
            var playbackMilliseconds =
                pcm.Length / (double)(SampleRate * Channels * BytesPerSample / 1000);
            // At 32 bytes per millisecond a 640-byte chunk lasts 20 ms, so the microphone stays
            // ducked until now + 20 + 100 + 250 = 370 ms.
            var holdUntil =
                DateTime.UtcNow.AddMilliseconds(
                    playbackMilliseconds
                        + PlaybackLatencyMilliseconds
                        + MicDuckHangoverMilliseconds
                ).Ticks;
            // The deadline is only ever pushed forward, so a short chunk cannot cut off the window
            // set by a longer one.
            if (holdUntil > Interlocked.Read(ref _micDuckedUntilTicks))
                Interlocked.Exchange(ref _micDuckedUntilTicks, holdUntil);
        }

        // When the queue already holds 64 chunks, the oldest one is discarded to make room for
        // this one.
        _playbackQueue.Writer.TryWrite(pcm);
    }

    private Process StartPipeWireProcess(
        string executable,
        bool isCapture,
        string? targetNodeName
    )
    {
        // Capture redirects only stdout and playback only stdin. Stderr is always redirected and
        // forwarded line by line as an error status.
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            RedirectStandardInput = !isCapture,
            RedirectStandardOutput = isCapture,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        PipeWireAudioDeviceService.AddStreamArguments(startInfo, targetNodeName);

        var process = new Process { StartInfo = startInfo };
        var toolName = Path.GetFileName(executable);
        process.ErrorDataReceived += (_, line) =>
        {
            if (!string.IsNullOrWhiteSpace(line.Data))
                StatusChanged?.Invoke($"{toolName}: {line.Data.Trim()}", true);
        };
        if (!process.Start())
            throw new InvalidOperationException($"{toolName} could not be started.");

        // Must be called after Start. It keeps reading stderr so that the tool does not block on a
        // full error pipe.
        process.BeginErrorReadLine();
        return process;
    }

    /// <summary>
    /// Matches the configured display name case-insensitively and returns that device's node name.
    /// An empty name, no match, or a match without a node name all give null, which leaves the tool
    /// on its default target.
    /// </summary>
    private static string? ResolveTarget(
        IReadOnlyList<PipeWireAudioDevice> devices,
        string? configuredName
    )
    {
        if (string.IsNullOrWhiteSpace(configuredName))
            return null;

        return devices
            .FirstOrDefault(device =>
                string.Equals(device.Name, configuredName, StringComparison.OrdinalIgnoreCase)
            )
            ?.NodeName;
    }

    private static void Terminate(Process? process)
    {
        try
        {
            if (process != null && !process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Waits for a background loop to finish after its process was terminated; a cancellation
    /// of the loop is expected and ignored.
    /// </summary>
    private static async Task AwaitStoppedTaskAsync(Task? task)
    {
        if (task == null)
            return;

        try
        {
            // Both loops catch their own exceptions, so this mainly waits for them to finish.
            await task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
    }

    public async ValueTask DisposeAsync()
    {
        // Disconnecting first stops streaming, and the gate is disposed last because
        // StopStreamingAsync still waits on it.
        await DisconnectAsync().ConfigureAwait(false);
        await _connection.DisposeAsync().ConfigureAwait(false);
        _streamingGate.Dispose();
        GC.SuppressFinalize(this);
    }
}
