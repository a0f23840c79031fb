namespace GalreLor.Core.Audio;

/// <summary>
/// Places the recorded sources on one 16 kHz sample timeline and mixes them. Each source keeps a
/// write position that follows on from its previous block, so small arrival jitter does not
/// tear the audio; a position that drifts further than <see cref="ResyncThresholdSamples"/> from
/// the arrival time is moved back onto it. <see cref="Drain"/> holds the newest
/// <see cref="HoldSamples"/> back, so blocks that arrive a little late still land in the mix.
/// </summary>
public sealed class RecordingAudioTimeline
{
    public const int ResyncThresholdSamples = 4000;
    public const int HoldSamples = 8000;

    private readonly object _gate = new();
    private readonly Dictionary<RecordingAudioSource, long> _writePositions = new();
    // Mix of the samples from _drainedUpTo on; _pendingLength of them have been written to.
    private short[] _pending = new short[HoldSamples * 2];
    private int _pendingLength;
    private long _drainedUpTo;
    private long _drainedSampleCount;
    private long _lateSampleCount;
    private long _skippedSampleCount;
    private long _resyncCount;

    /// <summary>Samples handed out by Drain and DrainTail.</summary>
    public long DrainedSampleCount => Interlocked.Read(ref _drainedSampleCount);

    /// <summary>Samples dropped because their place on the timeline had already been drained.</summary>
    public long LateSampleCount => Interlocked.Read(ref _lateSampleCount);

    /// <summary>Timeline samples a source jumped over when it was moved forward to its arrival time.</summary>
    public long SkippedSampleCount => Interlocked.Read(ref _skippedSampleCount);

    public long ResyncCount => Interlocked.Read(ref _resyncCount);

    public void Reset()
    {
        lock (_gate)
        {
            _writePositions.Clear();
            Array.Clear(_pending);
            _pendingLength = 0;
            _drainedUpTo = 0;
            _drainedSampleCount = 0;
            _lateSampleCount = 0;
            _skippedSampleCount = 0;
            _resyncCount = 0;
        }
    }

    /// <summary>
    /// Adds a block that arrived when the timeline stood at <paramref name="timelineSampleIndex"/>,
    /// so it ends there unless it follows on from the source's previous block.
    /// </summary>
    public void Add(RecordingAudioSource source, ReadOnlySpan<short> samples, long timelineSampleIndex)
    {
        lock (_gate)
        {
            var arrivalStart = timelineSampleIndex - samples.Length;
            if (!_writePositions.TryGetValue(source, out var start))
            {
                start = arrivalStart;
            }
            else if (Math.Abs(start - arrivalStart) > ResyncThresholdSamples)
            {
                _resyncCount++;
                if (arrivalStart > start)
                {
                    _skippedSampleCount += arrivalStart - start;
                }

                start = arrivalStart;
            }

            _writePositions[source] = start + samples.Length;

            // The part that falls before the drained position is too late for the mix.
            var late = (int)Math.Clamp(_drainedUpTo - start, 0, samples.Length);
            _lateSampleCount += late;
            samples = samples[late..];
            if (samples.IsEmpty)
            {
                return;
            }

            var offset = (int)(start + late - _drainedUpTo);
            var end = offset + samples.Length;
            if (end > _pending.Length)
            {
                Array.Resize(ref _pending, Math.Max(end, _pending.Length * 2));
            }

            PcmMixer.MixInto(_pending.AsSpan(offset), samples);
            _pendingLength = Math.Max(_pendingLength, end);
        }
    }

    /// <summary>Hands out the mix up to <see cref="HoldSamples"/> before the given index.</summary>
    public AudioBlock Drain(long timelineSampleIndex) => DrainUpTo(timelineSampleIndex - HoldSamples);

    /// <summary>Hands out the mix up to the given index, including the held samples.</summary>
    public AudioBlock DrainTail(long timelineSampleIndex) => DrainUpTo(timelineSampleIndex);

    private AudioBlock DrainUpTo(long end)
    {
        lock (_gate)
        {
            var start = _drainedUpTo;
            if (end <= start)
            {
                return new AudioBlock([], start);
            }

            // Stretches with no source data are handed out as silence, so the output stays
            // continuous.
            var count = (int)(end - start);
            var block = new short[count];
            var available = Math.Min(count, _pendingLength);
            _pending.AsSpan(0, available).CopyTo(block);
            _pending.AsSpan(available, _pendingLength - available).CopyTo(_pending);
            Array.Clear(_pending, _pendingLength - available, available);
            _pendingLength -= available;
            _drainedUpTo = end;
            _drainedSampleCount += count;
            return new AudioBlock(block, start);
        }
    }

    public readonly record struct AudioBlock(short[] Samples, long StartSampleIndex)
    {
        public bool IsEmpty => Samples.Length == 0;
    }
}
