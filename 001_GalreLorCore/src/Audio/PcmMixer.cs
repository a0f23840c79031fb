/*
 * Mixes audio by adding one sample span into another and clamping to the 16-bit range rather than
 * wrapping.
 */
namespace GalreLor.Core.Audio;

public static class PcmMixer
{
    public static void MixInto(Span<short> destination, ReadOnlySpan<short> source)
    {
        // Only the overlapping length is mixed. The rest of the destination is left unchanged.
        var count = Math.Min(destination.Length, source.Length);
        for (var index = 0; index < count; index++)
        {
            var sum = destination[index] + source[index];
            destination[index] = (short)Math.Clamp(sum, short.MinValue, short.MaxValue);
        }
    }
}
