using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalreLor.Core.Audio;
using static GalreLor.Video.MediaFoundationInterop;

namespace GalreLor.Video;

/// <summary>
/// Records one MP4 segment: frames of a WPF element, or of the frame override while one is set,
/// as H.264, and the recording's 16 kHz audio as AAC. Frames are taken on the UI thread; the
/// Media Foundation sink writer runs on a thread of its own, fed through a bounded queue, so a
/// slow encoder drops frames instead of stalling the UI.
/// </summary>
internal sealed class SessionVideoRecorder
{
    private const int Width = 1280;
    private const int Height = 720;
    private const int VideoBitrate = 2_500_000;
    private const int TimelineSampleRate = 16000;
    // The AAC encoder takes 44.1 or 48 kHz input only.
    private const int AudioSampleRate = 48000;
    private const int AacBytesPerSecond = 16000;
    private const int MaxQueuedChunks = 64;
    private const long HnsPerSecond = 10_000_000;

    private readonly BlockingCollection<Chunk> queue = new(MaxQueuedChunks);
    private Thread? writerThread;
    private Exception? failure;
    private DispatcherTimer? frameTimer;
    private FrameworkElement? source;
    private Func<string> overlayTextProvider = () => string.Empty;
    private volatile Func<byte[]?>? frameOverride;
    private Func<long> clock = () => 0;
    private long startIndex;
    private int framesPerSecond;
    private long droppedVideoFrames;
    private long droppedAudioChunks;

    public long DroppedVideoFrameCount => Interlocked.Read(ref droppedVideoFrames);

    public long DroppedAudioChunkCount => Interlocked.Read(ref droppedAudioChunks);

    /// <summary>Every segment has the same size, so the segments can be joined without re-encoding.</summary>
    public int TargetWidth => Width;

    public int TargetHeight => Height;

    /// <summary>The largest rectangle of the source's aspect ratio centred in the target.</summary>
    public static Rect ComputeLetterboxRect(int sourceWidth, int sourceHeight, int targetWidth, int targetHeight)
    {
        double scale = Math.Min((double)targetWidth / sourceWidth, (double)targetHeight / sourceHeight);
        double width = sourceWidth * scale;
        double height = sourceHeight * scale;
        return new Rect((targetWidth - width) / 2, (targetHeight - height) / 2, width, height);
    }

    /// <summary>
    /// Creates the file and starts recording; throws when the writer cannot be set up. Must be
    /// called on the source's UI thread. Positions come from the audio timeline when one is given,
    /// so the frames and the pushed audio share one clock; otherwise from a clock of its own.
    /// </summary>
    public void Start(string path, FrameworkElement source, int framesPerSecond, Func<string> overlayTextProvider,
                      Func<long>? audioTimelineIndexProvider, Func<byte[]?>? frameOverride)
    {
        this.source = source;
        this.framesPerSecond = framesPerSecond;
        this.overlayTextProvider = overlayTextProvider;
        this.frameOverride = frameOverride;
        long started = Stopwatch.GetTimestamp();
        clock = audioTimelineIndexProvider
            ?? (() => Stopwatch.GetElapsedTime(started).Ticks * TimelineSampleRate / TimeSpan.TicksPerSecond);
        startIndex = clock();

        var ready = new TaskCompletionSource();
        writerThread = new Thread(() => RunWriter(path, ready)) { IsBackground = true, Name = "GalreLor Recorder" };
        writerThread.Start();
        ready.Task.GetAwaiter().GetResult();

        frameTimer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1.0 / framesPerSecond) };
        frameTimer.Tick += (_, _) => CaptureFrame();
        frameTimer.Start();
        RecordingLog.Write($"Segment started: {path}");
    }

    public void SetFrameOverride(Func<byte[]?>? provider)
    {
        frameOverride = provider;
    }

    /// <summary>Queues audio that starts at the given 16 kHz timeline position.</summary>
    public void PushAudioSamples(ReadOnlySpan<short> samples, long timelineSampleIndex)
    {
        if (!TryEnqueue(new Chunk(timelineSampleIndex, null, samples.ToArray())))
        {
            Interlocked.Increment(ref droppedAudioChunks);
        }
    }

    /// <summary>Stops taking frames and audio; the writer finishes the file in the background.</summary>
    public void RequestStop()
    {
        frameTimer?.Stop();
        frameTimer = null;
        lock (queue)
        {
            queue.CompleteAdding();
        }
    }

    /// <summary>Waits until the file is finalized; throws what made it fail.</summary>
    public void WaitForFinalize()
    {
        writerThread?.Join();
        if (failure != null)
        {
            ExceptionDispatchInfo.Throw(failure);
        }
        RecordingLog.Write($"Segment finalized: {DroppedVideoFrameCount} frames and {DroppedAudioChunkCount} audio chunks dropped");
    }

    private bool TryEnqueue(Chunk chunk)
    {
        lock (queue)
        {
            return !queue.IsAddingCompleted && queue.TryAdd(chunk);
        }
    }

    private void CaptureFrame()
    {
        try
        {
            if (!TryEnqueue(new Chunk(clock(), RenderFrame(), null)))
            {
                Interlocked.Increment(ref droppedVideoFrames);
            }
        }
        catch (Exception ex)
        {
            Interlocked.Increment(ref droppedVideoFrames);
            RecordingLog.Write($"Frame capture failed: {ex.Message}");
        }
    }

    /// <summary>The frame as top-down BGRA rows, with the overlay text in the bottom-left corner.</summary>
    private byte[] RenderFrame()
    {
        byte[]? pixels = frameOverride?.Invoke();
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawRectangle(Brushes.Black, null, new Rect(0, 0, Width, Height));
            if (pixels != null)
            {
                context.DrawImage(BitmapSource.Create(Width, Height, 96, 96, PixelFormats.Bgr32, null, pixels, Width * 4), new Rect(0, 0, Width, Height));
            }
            else if (source is { ActualWidth: >= 1, ActualHeight: >= 1 })
            {
                var brush = new VisualBrush(source)
                {
                    Viewbox = new Rect(0, 0, source.ActualWidth, source.ActualHeight),
                    ViewboxUnits = BrushMappingMode.Absolute,
                };
                context.DrawRectangle(brush, null, ComputeLetterboxRect((int)source.ActualWidth, (int)source.ActualHeight, Width, Height));
            }

            var text = new FormattedText(overlayTextProvider(), CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 18, Brushes.White, 1.0);
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)), null,
                new Rect(0, Height - text.Height - 12, text.Width + 24, text.Height + 12));
            context.DrawText(text, new Point(12, Height - text.Height - 6));
        }

        var bitmap = new RenderTargetBitmap(Width, Height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var frame = new byte[Width * Height * 4];
        bitmap.CopyPixels(frame, Width * 4, 0);
        return frame;
    }

    private void RunWriter(string path, TaskCompletionSource ready)
    {
        IMFSinkWriter? writer = null;
        bool started = false;
        try
        {
            Check(MFStartup(MF_VERSION, 0));
            started = true;
            writer = CreateWriter(path, out uint videoStream, out uint audioStream);
            ready.SetResult();

            long lastFrameTime = -1;
            long nextAudioIndex = startIndex;
            long frameDuration = HnsPerSecond / framesPerSecond;
            foreach (Chunk chunk in queue.GetConsumingEnumerable())
            {
                if (chunk.Pixels != null)
                {
                    long time = ToHns(chunk.Index - startIndex);
                    // The sink writer needs rising time stamps; a frame taken at the same
                    // position as the one before is left out.
                    if (time > lastFrameTime)
                    {
                        WriteSample(writer, videoStream, chunk.Pixels, time, frameDuration);
                        lastFrameTime = time;
                    }
                    continue;
                }

                // Audio is written without gaps or overlaps from the segment's start on: the part
                // before what is written already is cut off, and a gap is filled with silence.
                short[] samples = chunk.Samples!;
                long end = chunk.Index + samples.Length;
                if (end <= nextAudioIndex)
                {
                    continue;
                }
                var block = new short[end - nextAudioIndex];
                if (chunk.Index >= nextAudioIndex)
                {
                    samples.CopyTo(block, chunk.Index - nextAudioIndex);
                }
                else
                {
                    samples.AsSpan((int)(nextAudioIndex - chunk.Index)).CopyTo(block);
                }
                short[] resampled = PcmResampler.Resample(block, TimelineSampleRate, AudioSampleRate);
                var bytes = new byte[resampled.Length * 2];
                Buffer.BlockCopy(resampled, 0, bytes, 0, bytes.Length);
                WriteSample(writer, audioStream, bytes, ToHns(nextAudioIndex - startIndex), ToHns(block.Length));
                nextAudioIndex = end;
            }

            Check(writer.Finalize());
        }
        catch (Exception ex)
        {
            failure = ex;
            RecordingLog.Write($"Segment writer failed ({path}): {ex}");
            // A start that failed reports to the caller of Start; later failures surface in
            // WaitForFinalize.
            ready.TrySetException(ex);
        }
        finally
        {
            if (writer != null)
            {
                Marshal.FinalReleaseComObject(writer);
            }
            if (started)
            {
                MFShutdown();
            }
        }
    }

    private IMFSinkWriter CreateWriter(string path, out uint videoStream, out uint audioStream)
    {
        Check(MFCreateSinkWriterFromURL(path, 0, 0, out nint writerPointer));
        var writer = (IMFSinkWriter)Marshal.GetTypedObjectForIUnknown(writerPointer, typeof(IMFSinkWriter));
        Marshal.Release(writerPointer);
        try
        {
            IMFMediaType videoOut = CreateMediaType(MFMediaType_Video, MFVideoFormat_H264);
            Set(videoOut, MF_MT_AVG_BITRATE, VideoBitrate);
            IMFMediaType videoIn = CreateMediaType(MFMediaType_Video, MFVideoFormat_RGB32);
            // A positive stride marks the rows as top-down.
            Set(videoIn, MF_MT_DEFAULT_STRIDE, Width * 4);
            Set(videoIn, MF_MT_ALL_SAMPLES_INDEPENDENT, 1u);
            foreach (IMFMediaType type in new[] { videoOut, videoIn })
            {
                Set(type, MF_MT_INTERLACE_MODE, InterlaceModeProgressive);
                Set(type, MF_MT_FRAME_SIZE, Pack(Width, Height));
                Set(type, MF_MT_FRAME_RATE, Pack(framesPerSecond, 1));
            }
            videoStream = AddStream(writer, videoOut, videoIn);

            IMFMediaType audioOut = CreateMediaType(MFMediaType_Audio, MFAudioFormat_AAC);
            Set(audioOut, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AacBytesPerSecond);
            IMFMediaType audioIn = CreateMediaType(MFMediaType_Audio, MFAudioFormat_PCM);
            Set(audioIn, MF_MT_AUDIO_BLOCK_ALIGNMENT, 2u);
            Set(audioIn, MF_MT_AUDIO_AVG_BYTES_PER_SECOND, AudioSampleRate * 2);
            foreach (IMFMediaType type in new[] { audioOut, audioIn })
            {
                Set(type, MF_MT_AUDIO_BITS_PER_SAMPLE, 16u);
                Set(type, MF_MT_AUDIO_SAMPLES_PER_SECOND, AudioSampleRate);
                Set(type, MF_MT_AUDIO_NUM_CHANNELS, 1u);
            }
            audioStream = AddStream(writer, audioOut, audioIn);

            Check(writer.BeginWriting());
            return writer;
        }
        catch
        {
            Marshal.FinalReleaseComObject(writer);
            throw;
        }
    }

    private static IMFMediaType CreateMediaType(Guid majorType, Guid subtype)
    {
        Check(MFCreateMediaType(out nint pointer));
        var type = (IMFMediaType)Marshal.GetTypedObjectForIUnknown(pointer, typeof(IMFMediaType));
        Marshal.Release(pointer);
        Guid key = MF_MT_MAJOR_TYPE;
        Check(type.SetGUID(ref key, ref majorType));
        key = MF_MT_SUBTYPE;
        Check(type.SetGUID(ref key, ref subtype));
        return type;
    }

    private static void Set(IMFMediaType type, Guid key, uint value) => Check(type.SetUINT32(ref key, value));

    private static void Set(IMFMediaType type, Guid key, ulong value) => Check(type.SetUINT64(ref key, value));

    private static uint AddStream(IMFSinkWriter writer, IMFMediaType output, IMFMediaType input)
    {
        try
        {
            Check(writer.AddStream(output, out uint index));
            Check(writer.SetInputMediaType(index, input, 0));
            return index;
        }
        finally
        {
            Marshal.FinalReleaseComObject(output);
            Marshal.FinalReleaseComObject(input);
        }
    }

    private static void WriteSample(IMFSinkWriter writer, uint stream, byte[] data, long time, long duration)
    {
        Check(MFCreateMemoryBuffer(data.Length, out nint bufferPointer));
        var buffer = (IMFMediaBuffer)Marshal.GetTypedObjectForIUnknown(bufferPointer, typeof(IMFMediaBuffer));
        Marshal.Release(bufferPointer);
        Check(MFCreateSample(out nint samplePointer));
        var sample = (IMFSample)Marshal.GetTypedObjectForIUnknown(samplePointer, typeof(IMFSample));
        Marshal.Release(samplePointer);
        try
        {
            Check(buffer.Lock(out nint target, out _, out _));
            Marshal.Copy(data, 0, target, data.Length);
            Check(buffer.Unlock());
            Check(buffer.SetCurrentLength((uint)data.Length));
            Check(sample.AddBuffer(buffer));
            Check(sample.SetSampleTime(time));
            Check(sample.SetSampleDuration(duration));
            Check(writer.WriteSample(stream, sample));
        }
        finally
        {
            Marshal.FinalReleaseComObject(sample);
            Marshal.FinalReleaseComObject(buffer);
        }
    }

    private static long ToHns(long timelineSamples) => timelineSamples * HnsPerSecond / TimelineSampleRate;

    /// <summary>A frame (Pixels) or an audio block (Samples) at a 16 kHz timeline position.</summary>
    private sealed record Chunk(long Index, byte[]? Pixels, short[]? Samples);
}
