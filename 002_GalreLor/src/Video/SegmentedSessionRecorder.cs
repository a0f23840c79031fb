using System.IO;
using System.Windows;
using System.Windows.Threading;

namespace GalreLor.Video;

// Wraps SessionVideoRecorder with a rotation timer. Each segment is a complete, finalized MP4;
// a segment that fails to finalize is left out, but the segments before and after it are kept.
internal sealed class SegmentedSessionRecorder : IDisposable
{
    private static readonly TimeSpan SegmentDuration = TimeSpan.FromSeconds(60);

    private readonly object stateLock = new();

    // Each segment's finalization is chained onto the previous one, so segments are finalized
    // in order.
    private Task finalizationChain = Task.CompletedTask;
    /// <summary>
    /// Guarded by stateLock, because the finalization continuations add to it from pool threads.
    /// Each recording gets its own list, so a stop result still being built keeps its errors.
    /// </summary>
    private List<string> finalizationErrors = new();

    /// <summary>
    /// Volatile because audio and frame calls read it without taking stateLock.
    /// </summary>
    private volatile SessionVideoRecorder? currentSegment;
    private string? currentSegmentPath;

    // Guarded by stateLock. Cleared in StopAsync; the pending finalizations keep their own
    // reference to it.
    private PendingRecordingStore? store;

    private DispatcherTimer? rotationTimer;
    private FrameworkElement? captureSource;
    private int fps;
    private Func<byte[]?>? frameOverride;
    private Func<string>? overlayTextProvider;
    private Func<long>? audioTimelineIndexProvider;
    private Action? audioTailFlush;

    public bool IsRecording { get; private set; }

    public long DroppedVideoFrameCount => currentSegment?.DroppedVideoFrameCount ?? 0;

    public long DroppedAudioChunkCount => currentSegment?.DroppedAudioChunkCount ?? 0;

    public int TargetWidth => currentSegment?.TargetWidth ?? 0;

    public int TargetHeight => currentSegment?.TargetHeight ?? 0;

    // Starts a recording and rotates automatically every minute until stopped. Each segment is a
    // complete, finalized MP4, so a failure only ever costs the rest of one segment: what was
    // captured before it, and every segment captured after it, is still usable.
    public void Start(string intendedFinalPath, string roomId, FrameworkElement source, int framesPerSecond,
                      Func<string> overlayTextProvider, Func<long>? audioTimelineIndexProvider = null,
                      Action? audioTailFlush = null)
    {
        lock (stateLock)
        {
            if (IsRecording) throw new InvalidOperationException("A recording is already in progress.");

            store = PendingRecordingStore.Create(intendedFinalPath, roomId);
            captureSource = source;
            fps = framesPerSecond;
            this.overlayTextProvider = overlayTextProvider;
            this.audioTimelineIndexProvider = audioTimelineIndexProvider;
            this.audioTailFlush = audioTailFlush;
            // Resetting the chain here means a new recording does not wait on finalizations left
            // over from an earlier one.
            finalizationChain = Task.CompletedTask;
            finalizationErrors = new();

            RecordingLog.Write($"Recording started: target={intendedFinalPath}, workFolder={store.FolderPath}");
            // The first segment must exist before IsRecording is set. If its start throws,
            // IsRecording stays false and no timer is left running.
            StartNewSegmentLocked();

            // The DispatcherTimer ticks on the UI thread that called Start, which the capture
            // source belongs to.
            rotationTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = SegmentDuration };
            rotationTimer.Tick += RotationTimer_Tick;
            rotationTimer.Start();

            IsRecording = true;
        }
    }

    public void SetFrameOverride(Func<byte[]?> provider)
    {
        // The override is stored so that later segments get it as well, not only the current one.
        frameOverride = provider;
        currentSegment?.SetFrameOverride(provider);
    }

    public void PushAudioSamples(ReadOnlySpan<short> samples, long timelineSampleIndex)
    {
        currentSegment?.PushAudioSamples(samples, timelineSampleIndex);
    }

    public Task<StopResult> StopAsync()
    {
        PendingRecordingStore completedStore;
        lock (stateLock)
        {
            if (!IsRecording) throw new InvalidOperationException("No recording is in progress.");

            RecordingLog.Write("StopAsync: stopping recording");
            rotationTimer!.Stop();
            rotationTimer.Tick -= RotationTimer_Tick;
            rotationTimer = null;
            captureSource = null;
            IsRecording = false;

            // The last segment is queued before the store is cleared, because the queueing code
            // reads store.
            QueueCurrentSegmentFinalizationLocked();
            completedStore = store!;
            store = null;
            List<string> recordingErrors = finalizationErrors;

            // The result is built only after every queued segment has finished. It lists only the
            // segments that succeeded and were saved to the store.
            return finalizationChain.ContinueWith(_ =>
            {
                string[] errors;
                lock (stateLock) errors = recordingErrors.ToArray();
                var result = new StopResult(completedStore, completedStore.CompletedSegmentPaths,
                                             completedStore.IntendedFinalPath, errors);
                RecordingLog.Write($"StopAsync: all segments finalized - {result.SegmentPaths.Count} usable, {errors.Length} failed");
                return result;
            }, TaskScheduler.Default);
        }
    }

    // --- Rotation ---------------------------------------------------------------------------

    // Must be called with stateLock held. Flushes the held audio tail, asks the current segment
    // (if any) to stop, and chains the wait for its finalization onto the finalization chain.
    private void QueueCurrentSegmentFinalizationLocked()
    {
        // The audio tail is flushed before the stop request, so the held samples land in the
        // segment that is ending.
        audioTailFlush?.Invoke();

        SessionVideoRecorder? segment = currentSegment;
        string? segmentPath = currentSegmentPath;
        currentSegment = null;
        currentSegmentPath = null;
        if (segment is null || segmentPath is null) return;

        // RequestStop only signals the segment to stop. The blocking wait happens on the chain,
        // off the UI thread and outside stateLock.
        segment.RequestStop();

        PendingRecordingStore completedStore = store!;
        List<string> recordingErrors = finalizationErrors;
        // Each wait runs after the previous one, so the store's segment list stays in recording
        // order. A failure is caught here so that it never breaks the chain for later segments.
        finalizationChain = finalizationChain.ContinueWith(_ =>
        {
            try
            {
                segment.WaitForFinalize();
                completedStore.AddCompletedSegment(segmentPath);
            }
            catch (Exception ex)
            {
                RecordingLog.Write($"Segment finalization FAILED ({segmentPath}): {ex}");
                lock (stateLock) recordingErrors.Add(Path.GetFileName(segmentPath) + ": " + ex.Message);
            }
        }, TaskScheduler.Default);
    }

    // Must be called with stateLock held - sets up a fresh SessionVideoRecorder for the next
    // segment. If Start throws, currentSegment is reset to null and the exception is rethrown.
    private void StartNewSegmentLocked()
    {
        string segmentPath = store!.NextSegmentPath();
        // The new segment is published before Start, so that pushes arriving during start-up reach
        // it.
        var segment = new SessionVideoRecorder();
        currentSegment = segment;
        currentSegmentPath = segmentPath;

        try
        {
            segment.Start(segmentPath, captureSource!, fps, overlayTextProvider!, audioTimelineIndexProvider, frameOverride);
        }
        catch
        {
            currentSegment = null;
            currentSegmentPath = null;
            throw;
        }
    }

    private void RotationTimer_Tick(object? sender, EventArgs e)
    {
        lock (stateLock)
        {
            // A tick can still be queued after StopAsync has cleared the timer; this check keeps
            // it from starting an orphaned segment.
            if (!IsRecording) return;
            RecordingLog.Write("Rotation: starting next segment");
            QueueCurrentSegmentFinalizationLocked();
            try
            {
                StartNewSegmentLocked();
            }
            catch (Exception ex)
            {
                // A failed start costs this segment only: recording goes on without one, the stop
                // result lists the error and the next tick tries a new segment.
                RecordingLog.Write($"Segment start FAILED: {ex}");
                finalizationErrors.Add(ex.Message);
            }
        }
    }

    public void Dispose()
    {
        // Blocks until all finalization is done. Calling this on the UI thread is only safe
        // because the continuations run on the thread pool.
        if (IsRecording) StopAsync().GetAwaiter().GetResult();
    }

    public readonly record struct StopResult(
        PendingRecordingStore Store,
        IReadOnlyList<string> SegmentPaths,
        string IntendedFinalPath,
        IReadOnlyList<string> FinalizationErrors);
}
