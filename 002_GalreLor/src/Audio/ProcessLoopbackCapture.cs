/*
 * Captures one process's rendered audio through a Windows process-loopback audio client, running
 * on a dedicated MTA background thread. Start creates the thread and blocks for up to 5 seconds
 * until Run signals that setup has either succeeded or failed; a setup failure comes back through
 * a captured variable and is rethrown by Start. After that, Run waits on an event, drains every
 * pending packet into a reused short array and passes each packet to onSamples. Dispose only sets
 * the volatile stop flag, which both loops check, and then waits briefly for the thread to exit.
 */
using System.Runtime.InteropServices;

namespace GalreLor.Audio;

/// <summary>
/// Captures the audio the given process tree renders through its default output device.
/// Each callback receives 16 kHz mono signed 16-bit PCM.
/// </summary>
internal sealed class ProcessLoopbackCapture : IDisposable
{
    // 100-nanosecond units; 200 milliseconds.
    private const long BufferDuration100ns = 200 * 10_000L;

    private readonly Thread thread;
    private volatile bool stopping;

    private ProcessLoopbackCapture(Thread thread)
    {
        this.thread = thread;
    }

    /// <param name="onFailure">Called on the capture thread when capture fails after it has started; the capture has ended then.</param>
    internal static ProcessLoopbackCapture Start(int processId, bool includeProcessTree, Action<ReadOnlySpan<short>> onSamples,
        Action<Exception> onFailure)
    {
        using var ready = new ManualResetEventSlim();
        Exception? failure = null;
        ProcessLoopbackCapture? capture = null;

        // capture is assigned before thread.Start runs, so the lambda never sees null. failure is
        // written before ready.Set, which is why Start can read it after Wait.
        var thread = new Thread(() => capture!.Run(processId, includeProcessTree, onSamples, ready, e => failure = e, onFailure))
        {
            IsBackground = true,
            Name = "AlreDex Computer Sound Capture",
            Priority = ThreadPriority.AboveNormal
        };
        // The apartment state must be set before Start, or the call throws.
        thread.SetApartmentState(ApartmentState.MTA);
        capture = new ProcessLoopbackCapture(thread);
        thread.Start();

        if (!ready.Wait(TimeSpan.FromSeconds(5)))
        {
            // Setting the flag makes a late-starting thread leave its loop, because the caller
            // never receives an object it could dispose.
            capture.stopping = true;
            throw new InvalidOperationException("Windows did not start the sound capture within 5 seconds.");
        }
        if (failure != null)
            throw new InvalidOperationException(failure.Message, failure);
        return capture;
    }

    private void Run(
        int processId,
        bool includeProcessTree,
        Action<ReadOnlySpan<short>> onSamples,
        ManualResetEventSlim ready,
        Action<Exception> reportFailure,
        Action<Exception> onFailure)
    {
        ProcessLoopbackInterop.IAudioClient? audioClient = null;
        ProcessLoopbackInterop.IAudioCaptureClient? captureClient = null;
        using var sampleReady = new AutoResetEvent(false);
        var started = false;
        try
        {
            audioClient = Activate(processId, includeProcessTree);
            // BlockAlign is 1 channel × 2 bytes = 2, and AvgBytesPerSec is 16000 × 2 = 32000.
            // AUTOCONVERTPCM asks the engine to convert its mix into this format.
            var format = new ProcessLoopbackInterop.LoopbackWaveFormat
            {
                FormatTag = ProcessLoopbackInterop.WAVE_FORMAT_PCM,
                Channels = 1,
                SamplesPerSec = 16000,
                BitsPerSample = 16,
                BlockAlign = 2,
                AvgBytesPerSec = 32000,
                Size = 0
            };
            audioClient.Initialize(
                ProcessLoopbackInterop.AUDCLNT_SHAREMODE_SHARED, // a process loopback client supports shared only
                ProcessLoopbackInterop.AUDCLNT_STREAMFLAGS_EVENTCALLBACK | ProcessLoopbackInterop.AUDCLNT_STREAMFLAGS_LOOPBACK
                    | ProcessLoopbackInterop.AUDCLNT_STREAMFLAGS_AUTOCONVERTPCM | ProcessLoopbackInterop.AUDCLNT_STREAMFLAGS_SRC_DEFAULT_QUALITY,
                BufferDuration100ns,
                0,
                ref format,
                IntPtr.Zero);
            // The stream was initialised with EVENTCALLBACK, so the event handle is registered
            // after Initialize and before Start. The audio client signals this event when data is
            // ready.
            audioClient.SetEventHandle(sampleReady.SafeWaitHandle.DangerousGetHandle());
            var captureClientId = ProcessLoopbackInterop.IID_IAudioCaptureClient;
            audioClient.GetService(ref captureClientId, out var service);
            captureClient = (ProcessLoopbackInterop.IAudioCaptureClient)service!;
            audioClient.Start();
            // started tells the final cleanup whether Stop needs to be called.
            started = true;
        }
        catch (Exception exception)
        {
            // The failure is recorded before ready is set, so Start observes it as soon as its
            // wait returns.
            reportFailure(exception);
            Release(audioClient, captureClient);
            ready.Set();
            return;
        }

        ready.Set();
        // The scratch buffer is only reallocated when a packet outgrows it.
        var scratch = Array.Empty<short>();
        try
        {
            while (!stopping)
            {
                // The timeout keeps the stop flag observable while the process renders no sound.
                sampleReady.WaitOne(100);
                while (!stopping)
                {
                    // The inner loop drains every queued packet before waiting on the event again.
                    captureClient.GetNextPacketSize(out var packetFrames);
                    if (packetFrames == 0) break;
                    captureClient.GetBuffer(out var samples, out var frames, out var packetFlags,
                        out _, out _);
                    try
                    {
                        // continue still runs the finally block, so every GetBuffer gets its
                        // ReleaseBuffer.
                        if (frames == 0) continue;
                        // With mono 16-bit audio, frames equals samples. The array only grows, so
                        // a 1600-frame packet after a 320-frame one reallocates once.
                        if (scratch.Length < frames) scratch = new short[frames];
                        // A silent packet's data is not copied; zeros are sent in its place.
                        if ((packetFlags & ProcessLoopbackInterop.AUDCLNT_BUFFERFLAGS_SILENT) != 0)
                            Array.Clear(scratch, 0, (int)frames);
                        else
                            Marshal.Copy(samples, scratch, 0, (int)frames);
                        // The span points into scratch, which the next packet overwrites. A
                        // handler that keeps samples must copy them.
                        onSamples(scratch.AsSpan(0, (int)frames));
                    }
                    finally
                    {
                        captureClient.ReleaseBuffer(frames);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // This handles errors after setup. The finally block below then stops the client and
            // releases both objects.
            onFailure(exception);
        }
        finally
        {
            if (started)
            {
                // Errors from Stop are swallowed so that Release still runs.
                try { audioClient.Stop(); } catch { }
            }
            Release(audioClient, captureClient);
        }
    }

    private static ProcessLoopbackInterop.IAudioClient Activate(int processId, bool includeProcessTree)
    {
        var activationParams = new ProcessLoopbackInterop.AudioClientActivationParams
        {
            ActivationType = ProcessLoopbackInterop.AUDIOCLIENT_ACTIVATION_TYPE_PROCESS_LOOPBACK,
            TargetProcessId = (uint)processId,
            ProcessLoopbackMode = includeProcessTree
                ? ProcessLoopbackInterop.PROCESS_LOOPBACK_MODE_INCLUDE_TARGET_PROCESS_TREE
                : ProcessLoopbackInterop.PROCESS_LOOPBACK_MODE_EXCLUDE_TARGET_PROCESS_TREE
        };

        // The blob size handed to activation is the marshalled size of the parameter struct. The
        // PROPVARIANT points at that unmanaged copy.
        var paramsSize = Marshal.SizeOf<ProcessLoopbackInterop.AudioClientActivationParams>();
        var paramsPointer = Marshal.AllocHGlobal(paramsSize);
        var propVariantPointer = Marshal.AllocHGlobal(Marshal.SizeOf<ProcessLoopbackInterop.PropVariantBlob>());
        try
        {
            Marshal.StructureToPtr(activationParams, paramsPointer, false);
            Marshal.StructureToPtr(new ProcessLoopbackInterop.PropVariantBlob
            {
                Vt = ProcessLoopbackInterop.VT_BLOB,
                BlobSize = (uint)paramsSize,
                BlobData = paramsPointer
            }, propVariantPointer, false);

            var completion = new CompletionHandler();
            var audioClientId = ProcessLoopbackInterop.IID_IAudioClient;
            ProcessLoopbackInterop.ActivateAudioInterfaceAsync(
                ProcessLoopbackInterop.VirtualAudioDeviceProcessLoopback,
                ref audioClientId,
                propVariantPointer,
                completion,
                out var operation);
            // The completion handler sets the event. Both unmanaged buffers are freed only after
            // this wait, in the finally block.
            if (!completion.Completed.Wait(TimeSpan.FromSeconds(5)))
                throw new InvalidOperationException("Windows did not answer the sound capture request.");

            operation.GetActivateResult(out var hresult, out var interfacePointer);
            // This throws for a failing HRESULT before the returned interface is used.
            Marshal.ThrowExceptionForHR(hresult);
            return interfacePointer as ProcessLoopbackInterop.IAudioClient
                   ?? throw new InvalidOperationException("Windows returned no audio client for the sound capture.");
        }
        finally
        {
            Marshal.FreeHGlobal(propVariantPointer);
            Marshal.FreeHGlobal(paramsPointer);
        }
    }

    private static void Release(ProcessLoopbackInterop.IAudioClient? audioClient,
        ProcessLoopbackInterop.IAudioCaptureClient? captureClient)
    {
        // The capture service is released before the client it came from.
        if (captureClient != null) Marshal.ReleaseComObject(captureClient);
        if (audioClient != null) Marshal.ReleaseComObject(audioClient);
    }

    public void Dispose()
    {
        stopping = true;
        // On the capture thread itself, for example inside an onSamples or onFailure callback,
        // joining would wait on the caller's own thread, so only the flag is set.
        if (Thread.CurrentThread != thread)
            thread.Join(TimeSpan.FromSeconds(2));
    }

    private sealed class CompletionHandler : ProcessLoopbackInterop.IActivateAudioInterfaceCompletionHandler
    {
        /// <summary>
        /// Set by the activation callback, which may run on another thread, and awaited in
        /// Activate.
        /// </summary>
        internal ManualResetEventSlim Completed { get; } = new();

        public void ActivateCompleted(ProcessLoopbackInterop.IActivateAudioInterfaceAsyncOperation activateOperation)
        {
            Completed.Set();
        }
    }
}
