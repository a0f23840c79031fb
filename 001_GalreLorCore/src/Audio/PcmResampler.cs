/*
 * Converts 16-bit samples between sample rates by linear interpolation between neighbouring input
 * samples, always returning a new array.
 */
namespace GalreLor.Core.Audio;

public static class PcmResampler
{
    public static short[] Resample(
        ReadOnlySpan<short> input,
        int fromSampleRate,
        int toSampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(fromSampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(toSampleRate);

        if (input.IsEmpty)
        {
            return [];
        }

        if (fromSampleRate == toSampleRate)
        {
            return input.ToArray();
        }

        var ratio = (double)toSampleRate / fromSampleRate;
        // The output length rounds half away from zero. For example, 3 samples going from 44100 to
        // 16000 gives 1.088, so 1 sample.
        var outputLength = (int)Math.Round(
            input.Length * ratio,
            MidpointRounding.AwayFromZero);
        // Very short input with a large downsampling ratio can round to no output.
        if (outputLength <= 0)
        {
            return [];
        }

        var output = new short[outputLength];
        var step = (double)fromSampleRate / toSampleRate;
        var maxInputIndex = input.Length - 1;
        for (var outputIndex = 0; outputIndex < outputLength; outputIndex++)
        {
            var sourcePosition = outputIndex * step;
            var leftIndex = (int)sourcePosition;
            var fraction = sourcePosition - leftIndex;
            var left = input[Math.Min(leftIndex, maxInputIndex)];
            // Indexes are clamped, so positions at or beyond the last input sample repeat it
            // instead of reading out of range.
            var right = input[Math.Min(leftIndex + 1, maxInputIndex)];
            // For example, left 100, right 200 and fraction 0.25 give 125. The cast truncates
            // toward zero.
            output[outputIndex] = (short)(left + (right - left) * fraction);
        }

        return output;
    }
}
