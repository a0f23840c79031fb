using System.IO;
using System.Runtime.InteropServices;

namespace GalreLor.Video;

/// <summary>
/// Joins session-recording segments back into one video.
/// </summary>
/// <remarks>
/// Deliberately decode-free: it reads the samples of each segment through a Source Reader with
/// converters disabled and re-wraps them into <c>.mp4</c> via the Sink Writer, without decoding
/// or re-encoding anything.
/// </remarks>
internal static class SessionRecordingMerger
{
    /// <summary>
    /// Merges <paramref name="segmentPaths"/>, in the given (chronological) order, into a single
    /// H.264/AAC <c>.mp4</c> at <paramref name="outputPath"/>.
    /// </summary>
    /// <remarks>
    /// A segment that fails to open or to copy is skipped rather than aborting the merge. If
    /// nothing could be merged at all, the message of the first per-segment failure is included
    /// in the thrown exception, so the caller cannot mistake "no segments were usable" for an
    /// empty session.
    /// </remarks>
    /// <param name="outputPath">The merged file to create, overwriting any existing file.</param>
    /// <param name="segmentPaths">The segments, oldest first. At least one is required.</param>
    /// <exception cref="ArgumentException">No segments were provided.</exception>
    /// <exception cref="InvalidOperationException">Every segment was skipped.</exception>
    public static MergeResult Merge(string outputPath, IReadOnlyList<string> segmentPaths)
    {
        if (segmentPaths.Count == 0)
        {
            throw new ArgumentException("At least one segment is required.", nameof(segmentPaths));
        }

        int skippedSegmentCount = 0;
        Exception? firstSegmentFailure = null;
        nint disableConvertersAttribute = CreateDisableConvertersAttribute();
        IMFSinkWriter? writer = null;
        object? writerObject = null;
        IMFMediaType? inputVideoType = null;
        IMFMediaType? inputAudioType = null;
        long timeOffsetHns = 0;
        uint outVideoIndex = 0;
        uint? outAudioIndex = null;

        try
        {
            RecordingLog.Write($"Merge: starting - {segmentPaths.Count} segment(s) -> {outputPath}");

            MediaFoundationInterop.Check(MediaFoundationInterop.MFStartup(MediaFoundationInterop.MF_VERSION, 0));

            foreach (string segmentPath in segmentPaths)
            {
                SegmentReader? segment = null;
                try
                {
                    // Open runs outside the copy try, so a failed open never reaches the finally
                    // that disposes the segment.
                    segment = SegmentReader.Open(segmentPath, disableConvertersAttribute);
                }
                catch (Exception ex)
                {
                    RecordingLog.Write($"Merge: segment could not be opened ({segmentPath}): {ex}");
                    firstSegmentFailure ??= ex;
                    skippedSegmentCount += 1;
                    continue;
                }

                // This stays true only for the segment whose media types became the writer's input
                // types. Those types then outlive the segment and are released in the outer
                // finally.
                bool adoptedAsPrototype = false;
                try
                {
                    // The writer is created lazily, so segments that fail to open before it exists
                    // leave no output stream set up. If none opens, the exception below is thrown
                    // instead.
                    if (writer == null)
                    {
                        // The first usable segment defines the output format.
                        (writer, writerObject) = CreateSinkWriter(outputPath);
                        inputVideoType = segment.VideoType;
                        inputAudioType = segment.AudioType;
                        adoptedAsPrototype = true;

                        // Input and output types are the same compressed type, so the writer
                        // stores the samples without encoding them.
                        MediaFoundationInterop.Check(writer.AddStream(inputVideoType, out outVideoIndex));
                        MediaFoundationInterop.Check(writer.SetInputMediaType(outVideoIndex, inputVideoType, 0));

                        if (inputAudioType != null)
                        {
                            MediaFoundationInterop.Check(writer.AddStream(inputAudioType, out uint audioIndex));
                            MediaFoundationInterop.Check(writer.SetInputMediaType(audioIndex, inputAudioType, 0));
                            outAudioIndex = audioIndex;
                        }

                        // BeginWriting must follow all AddStream and SetInputMediaType calls. No
                        // stream can be added afterwards, which is why later segments must fit the
                        // first segment's layout.
                        MediaFoundationInterop.Check(writer.BeginWriting());
                    }

                    segment.CopyInto(writer, outVideoIndex, outAudioIndex, ref timeOffsetHns);
                }
                catch (Exception ex)
                {
                    RecordingLog.Write($"Merge: segment could not be copied ({segmentPath}): {ex}");
                    // Only the first failure is kept for the final message. Later failures are
                    // just logged and counted.
                    firstSegmentFailure ??= ex;
                    skippedSegmentCount += 1;
                }
                finally
                {
                    // Only the prototype keeps its media types, the rest are released as they go.
                    segment.Dispose(releaseMediaTypes: !adoptedAsPrototype);
                }
            }

            if (writer == null)
            {
                throw new InvalidOperationException(
                    "None of the recording segments could be opened." +
                    (firstSegmentFailure != null ? " First failure: " + firstSegmentFailure.Message : ""));
            }

            // Finalize completes the file. It runs only when at least one segment was at least
            // partly handed to the writer.
            MediaFoundationInterop.Check(writer.Finalize());
            RecordingLog.Write($"Merge: finished OK - {outputPath} " +
                $"({(File.Exists(outputPath) ? new FileInfo(outputPath).Length : -1)} bytes, " +
                $"{skippedSegmentCount} skipped)");

            // SegmentCount covers all given paths, including the skipped ones.
            return new MergeResult(SegmentCount: segmentPaths.Count, SkippedSegmentCount: skippedSegmentCount);
        }
        finally
        {
            if (writerObject != null)
            {
                // COM errors while releasing the writer are swallowed so that the remaining
                // releases and MFShutdown still run.
                try { Marshal.FinalReleaseComObject(writerObject); } catch (COMException) { }
            }

            if (inputVideoType != null) Marshal.FinalReleaseComObject(inputVideoType);
            if (inputAudioType != null) Marshal.FinalReleaseComObject(inputAudioType);
            // The attribute is held as a raw IUnknown pointer, so it needs an explicit Release
            // rather than an RCW release.
            Marshal.Release(disableConvertersAttribute);
            MediaFoundationInterop.MFShutdown();
        }
    }

    /// <summary>
    /// Creates the <c>MF_READWRITE_DISABLE_CONVERTERS=TRUE</c> attribute every Source Reader in
    /// this class is opened with.
    /// </summary>
    private static nint CreateDisableConvertersAttribute()
    {
        MediaFoundationInterop.Check(MediaFoundationInterop.MFCreateAttributes(out nint attributesPtr, 1));

        // The runtime wrapper takes its own reference, so the reference returned through the out
        // parameter is dropped at once.
        IMFAttributes attributes = (IMFAttributes)Marshal.GetTypedObjectForIUnknown(attributesPtr, typeof(IMFAttributes));
        Marshal.Release(attributesPtr);

        Guid key = MediaFoundationInterop.MF_READWRITE_DISABLE_CONVERTERS;
        MediaFoundationInterop.Check(attributes.SetUINT32(ref key, 1));

        // A raw AddRef'd pointer is returned for passing to MFCreateSourceReaderFromURL. The
        // caller owns it and must Release it.
        nint unknown = Marshal.GetIUnknownForObject(attributes);
        Marshal.FinalReleaseComObject(attributes);
        return unknown;
    }

    /// <summary>Creates the MP4 Sink Writer with throttling disabled.</summary>
    private static (IMFSinkWriter Writer, object WriterObject) CreateSinkWriter(string outputPath)
    {
        MediaFoundationInterop.Check(MediaFoundationInterop.MFCreateAttributes(out nint attributesPtr, 1));

        IMFAttributes attributes = (IMFAttributes)Marshal.GetTypedObjectForIUnknown(attributesPtr, typeof(IMFAttributes));
        Marshal.Release(attributesPtr);

        Guid key = MediaFoundationInterop.MF_SINK_WRITER_DISABLE_THROTTLING;
        MediaFoundationInterop.Check(attributes.SetUINT32(ref key, 1));

        nint unknown = Marshal.GetIUnknownForObject(attributes);
        Marshal.FinalReleaseComObject(attributes);

        // The attribute pointer is released before checking the result, so it does not leak when
        // creation fails.
        int hr = MediaFoundationInterop.MFCreateSinkWriterFromURL(outputPath, 0, unknown, out nint writerPtr);
        Marshal.Release(unknown);
        MediaFoundationInterop.Check(hr);

        object writerObject = Marshal.GetTypedObjectForIUnknown(writerPtr, typeof(IMFSinkWriter));
        Marshal.Release(writerPtr);
        return ((IMFSinkWriter)writerObject, writerObject);
    }

    /// <summary>Finds the first stream carrying the given Media Foundation major type.</summary>
    private static uint ResolveStreamIndex(IMFSourceReader reader, Guid majorType)
    {
        // Only stream indices 0 to 3 are probed. Indices that fail or report no type are skipped.
        for (uint index = 0; index < 4; index++)
        {
            int hr = reader.GetCurrentMediaType(index, out nint typePtr);
            if (hr < 0 || typePtr == 0)
            {
                continue;
            }

            IMFMediaType type = (IMFMediaType)Marshal.GetTypedObjectForIUnknown(typePtr, typeof(IMFMediaType));
            Marshal.Release(typePtr);
            try
            {
                Guid majorTypeKey = MediaFoundationInterop.MF_MT_MAJOR_TYPE;
                MediaFoundationInterop.Check(type.GetGUID(ref majorTypeKey, out Guid actualMajor));
                if (actualMajor == majorType)
                {
                    return index;
                }
            }
            finally
            {
                Marshal.FinalReleaseComObject(type);
            }
        }

        // For audio, Open catches this exception and continues as video only. For video, it makes
        // the whole segment fail to open.
        throw new InvalidOperationException($"No stream with major type {majorType} found in segment.");
    }

    /// <summary>
    /// Copies every sample of one stream of one segment into the merged sink, shifted by
    /// <paramref name="timeOffsetHns"/>.
    /// </summary>
    private static StreamCopyResult CopyStream(
        IMFSourceReader reader, IMFSinkWriter writer, uint streamIndex, uint destStreamIndex, long timeOffsetHns)
    {
        IMFSample? pendingSample = null;
        long pendingTime = 0;
        long lastDuration = 0;
        long endHns = timeOffsetHns;
        long lastSampleTimeHns = timeOffsetHns;
        bool endOfStream;

        do
        {
            MediaFoundationInterop.Check(reader.ReadSample(streamIndex, 0, out _, out uint flags, out long timestamp, out nint samplePtr));
            endOfStream = (flags & MediaFoundationInterop.SourceReaderEndOfStream) != 0;

            // A read can return no sample, for example alongside the end-of-stream flag. In a
            // do-while, continue still evaluates the loop condition, so the end flag ends the loop
            // here.
            if (samplePtr == 0)
            {
                continue;
            }

            IMFSample sample = (IMFSample)Marshal.GetTypedObjectForIUnknown(samplePtr, typeof(IMFSample));
            Marshal.Release(samplePtr);

            // The reader's timestamp is relative to this segment, so adding the offset places it
            // on the merged timeline; the decode timestamp attribute is shifted by the same
            // amount.
            long shiftedTime = timeOffsetHns + timestamp;
            ShiftDecodeTimestamp(sample, timeOffsetHns);

            // Each sample is held back until the next one arrives, because its duration is taken
            // as the gap to the next timestamp. For example, samples at 0 and 333_333 hns give the
            // first one a duration of 333_333.
            if (pendingSample != null)
            {
                long duration = shiftedTime - pendingTime;
                lastDuration = duration;
                MediaFoundationInterop.Check(pendingSample.SetSampleTime(pendingTime));
                MediaFoundationInterop.Check(pendingSample.SetSampleDuration(duration));
                MediaFoundationInterop.Check(writer.WriteSample(destStreamIndex, pendingSample));
                endHns = pendingTime + duration;
                Marshal.FinalReleaseComObject(pendingSample);
            }

            pendingSample = sample;
            pendingTime = shiftedTime;
            lastSampleTimeHns = shiftedTime;
        } while (!endOfStream);

        if (pendingSample != null)
        {
            // The last sample has no successor, so it reuses the previous gap. A stream with a
            // single sample gets 200_000 hns (20 ms) instead.
            long duration = lastDuration > 0 ? lastDuration : 200_000;
            MediaFoundationInterop.Check(pendingSample.SetSampleTime(pendingTime));
            MediaFoundationInterop.Check(pendingSample.SetSampleDuration(duration));
            MediaFoundationInterop.Check(writer.WriteSample(destStreamIndex, pendingSample));
            endHns = pendingTime + duration;
            Marshal.FinalReleaseComObject(pendingSample);
        }

        return new StreamCopyResult(EndHns: endHns, LastSampleTimeHns: lastSampleTimeHns);
    }

    private static void ShiftDecodeTimestamp(IMFSample sample, long timeOffsetHns)
    {
        // A zero offset leaves timestamps unchanged, so the first segment skips the attribute
        // round-trip.
        if (timeOffsetHns == 0)
        {
            return;
        }

        Guid key = MediaFoundationInterop.MFSampleExtension_DecodeTimestamp;
        // Samples without a decode timestamp attribute are written without one. A failing
        // GetUINT64 is not an error here.
        if (sample.GetUINT64(ref key, out ulong decodeTimestamp) >= 0)
        {
            MediaFoundationInterop.Check(sample.SetUINT64(ref key, decodeTimestamp + (ulong)timeOffsetHns));
        }
    }

    /// <summary>
    /// One opened segment: the Source Reader plus the stream indices and media types the copy
    /// needs.
    /// </summary>
    private sealed class SegmentReader
    {
        private readonly IMFSourceReader reader;
        private readonly object readerObject;
        private readonly uint videoStreamIndex;
        private readonly uint? audioStreamIndex;

        private SegmentReader(
            IMFSourceReader reader, object readerObject,
            uint videoStreamIndex, uint? audioStreamIndex,
            IMFMediaType videoType, IMFMediaType? audioType)
        {
            this.reader = reader;
            this.readerObject = readerObject;
            this.videoStreamIndex = videoStreamIndex;
            this.audioStreamIndex = audioStreamIndex;
            VideoType = videoType;
            AudioType = audioType;
        }

        public IMFMediaType VideoType { get; }
        public IMFMediaType? AudioType { get; }

        /// <summary>Opens a segment file and resolves its video (required) and audio (optional) streams.</summary>
        public static SegmentReader Open(string path, nint disableConvertersAttribute)
        {
            MediaFoundationInterop.Check(MediaFoundationInterop.MFCreateSourceReaderFromURL(
                path, disableConvertersAttribute, out nint readerPtr));
            object readerObject = Marshal.GetTypedObjectForIUnknown(readerPtr, typeof(IMFSourceReader));
            Marshal.Release(readerPtr);
            IMFSourceReader reader = (IMFSourceReader)readerObject;

            // A missing video stream throws, which makes the caller skip the whole segment; the
            // reader is released first, so the segment file is not held open.
            uint videoStreamIndex;
            IMFMediaType videoType;
            try
            {
                videoStreamIndex = ResolveStreamIndex(reader, MediaFoundationInterop.MFMediaType_Video);
                MediaFoundationInterop.Check(reader.GetCurrentMediaType(videoStreamIndex, out nint videoTypePtr));
                videoType = (IMFMediaType)Marshal.GetTypedObjectForIUnknown(videoTypePtr, typeof(IMFMediaType));
                Marshal.Release(videoTypePtr);
            }
            catch
            {
                Marshal.FinalReleaseComObject(readerObject);
                throw;
            }

            uint? audioStreamIndex = null;
            IMFMediaType? audioType = null;
            // Audio is optional. Any failure while resolving it leaves both audio fields null.
            try
            {
                uint audioIndex = ResolveStreamIndex(reader, MediaFoundationInterop.MFMediaType_Audio);
                MediaFoundationInterop.Check(reader.GetCurrentMediaType(audioIndex, out nint audioTypePtr));
                audioType = (IMFMediaType)Marshal.GetTypedObjectForIUnknown(audioTypePtr, typeof(IMFMediaType));
                Marshal.Release(audioTypePtr);
                audioStreamIndex = audioIndex;
            }
            catch (Exception ex)
            {
                // A segment without a usable audio stream is still merged as video only.
                RecordingLog.Write($"Merge: segment has no usable audio track ({path}): {ex.Message}");
            }

            return new SegmentReader(reader, readerObject,
                videoStreamIndex, audioStreamIndex, videoType, audioType);
        }

        /// <summary>
        /// Copies this segment into the sink at <paramref name="outVideoIndex"/> /
        /// <paramref name="outAudioIndex"/>, shifted by <paramref name="segmentOffset"/>, and
        /// advances the offset to the end of the segment.
        /// </summary>
        public void CopyInto(
            IMFSinkWriter sink, uint outVideoIndex, uint? outAudioIndex, ref long segmentOffset)
        {
            StreamCopyResult video = CopyStream(reader, sink, videoStreamIndex, outVideoIndex, segmentOffset);

            // Audio is copied only if both this segment and the first usable segment have it.
            // Otherwise this segment's audio is left out of the merged file.
            if (audioStreamIndex == null || outAudioIndex == null)
            {
                // Without audio, the offset follows the video stream alone.
                segmentOffset = video.EndHns;
                return;
            }
            StreamCopyResult audio = CopyStream(reader, sink, audioStreamIndex.Value, outAudioIndex.Value, segmentOffset);

            // With audio, the next segment starts at whichever is later: the audio end or the end
            // of the last video frame. For example, audio ending at 10_020_000 and the last frame
            // ending at 10_000_000 give an offset of 10_020_000.
            segmentOffset = Math.Max(audio.EndHns, video.EndHns);
        }

        public void Dispose(bool releaseMediaTypes)
        {
            // The prototype segment's media types are adopted as the output stream types and
            // released by the merge itself.
            if (releaseMediaTypes)
            {
                Marshal.FinalReleaseComObject(VideoType);
                if (AudioType != null) Marshal.FinalReleaseComObject(AudioType);
            }

            // The reader is released in every case, while the media types are kept only for the
            // prototype segment.
            Marshal.FinalReleaseComObject(readerObject);
        }
    }

    /// <summary>Result of copying one stream of one segment.</summary>
    /// <param name="EndHns">
    /// End of the last sample's estimated duration on the merged timeline, used to lay out the
    /// next segment.
    /// </param>
    /// <param name="LastSampleTimeHns">Presentation time of the last sample read, on the merged timeline.</param>
    private readonly record struct StreamCopyResult(long EndHns, long LastSampleTimeHns);
}

/// <summary>Outcome of <see cref="SessionRecordingMerger.Merge"/>.</summary>
internal readonly record struct MergeResult(int SegmentCount, int SkippedSegmentCount);
