/*
 * A fixed-capacity ring buffer of 16-bit samples that uses one lock, so one thread can write while
 * another reads. Writes never block or fail. When space runs out, the oldest samples are dropped,
 * so reads always return the most recent audio.
 */
namespace GalreLor.Core.Audio;

public sealed class PcmFifo
{
    private readonly short[] _buffer;
    private readonly object _gate = new();
    private int _start;
    private int _count;

    public PcmFifo(int capacitySamples)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(capacitySamples, 1);
        _buffer = new short[capacitySamples];
    }

    public int Capacity => _buffer.Length;

    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _count;
            }
        }
    }

    public void Write(ReadOnlySpan<short> samples)
    {
        lock (_gate)
        {
            // A write at least as long as the buffer keeps only its last Capacity samples. For
            // example, with capacity 4, writing samples 0..5 keeps 2..5 and resets the start.
            if (samples.Length >= _buffer.Length)
            {
                var keep = _buffer.Length;
                samples[(samples.Length - keep)..].CopyTo(_buffer);
                _start = 0;
                _count = _buffer.Length;
                return;
            }

            // Overflow discards the oldest samples by advancing the start. For example, with
            // capacity 8, count 6 and a 4-sample write, 2 are dropped.
            var drop = _count + samples.Length - _buffer.Length;
            if (drop > 0)
            {
                _start = (_start + drop) % _buffer.Length;
                _count -= drop;
            }

            var writeIndex = (_start + _count) % _buffer.Length;
            var firstPart = Math.Min(samples.Length, _buffer.Length - writeIndex);
            samples[..firstPart].CopyTo(_buffer.AsSpan(writeIndex));
            // This copies the part that wraps to the front of the array. It is empty when the
            // write fit before the end.
            samples[firstPart..].CopyTo(_buffer);
            _count += samples.Length;
        }
    }

    public int Read(Span<short> destination)
    {
        lock (_gate)
        {
            var read = Math.Min(destination.Length, _count);
            var firstPart = Math.Min(read, _buffer.Length - _start);
            _buffer.AsSpan(_start, firstPart).CopyTo(destination);
            // This copies the wrapped remainder from index 0. Reading fewer than Count samples
            // leaves the rest queued in order.
            _buffer.AsSpan(0, read - firstPart).CopyTo(destination[firstPart..]);
            _start = (_start + read) % _buffer.Length;
            _count -= read;
            return read;
        }
    }

    /// <summary>
    /// Only the indexes are reset. The old samples stay in the array but are unreachable.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _start = 0;
            _count = 0;
        }
    }
}
