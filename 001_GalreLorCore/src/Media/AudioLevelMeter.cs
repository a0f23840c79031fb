namespace GalreLor.Core.Media;

/// <summary>
/// Converts signed 16-bit PCM energy to a normalized level with quick attack and
/// a short release, suitable for a transmit indicator.
/// </summary>
public static class AudioLevelMeter
{
    public const int FullScale = 32768;
    public const double FloorDecibels = -50.0;
    public static readonly TimeSpan ReleaseTime = TimeSpan.FromMilliseconds(450);

    /// <summary>Maps an RMS sample value to a 0..1 linear indicator level.</summary>
    public static double FromRms(int rms)
    {
        if (rms <= 0) return 0;
        // Values above full scale are capped; for example, rms 3276 is about -20 dB.
        var decibels = 20.0 * Math.Log10(Math.Min(rms, FullScale) / (double)FullScale);
        if (decibels <= FloorDecibels) return 0;
        // This maps -50 dB..0 dB linearly onto 0..1, so -20 dB gives 0.6.
        return Math.Clamp(decibels / -FloorDecibels + 1.0, 0.0, 1.0);
    }

    /// <summary>Attacks immediately and releases at a constant bounded rate.</summary>
    public static double Advance(double current, double target, TimeSpan elapsed)
    {
        // Attack is immediate: any rise jumps straight to the target.
        if (target >= current) return Math.Clamp(target, 0.0, 1.0);
        if (elapsed <= TimeSpan.Zero) return Math.Clamp(current, 0.0, 1.0);
        // Level falls by elapsed/450 ms, so a full 1.0 drop takes 450 ms and 45 ms removes 0.1; it
        // never goes below the target.
        var decay = elapsed.TotalMilliseconds / ReleaseTime.TotalMilliseconds;
        return Math.Clamp(Math.Max(target, current - decay), 0.0, 1.0);
    }

    /// <summary>Computes RMS from little-endian signed 16-bit PCM bytes.</summary>
    public static int RootMeanSquare(ReadOnlySpan<byte> pcm)
    {
        long sum = 0;
        int samples = 0;
        // A trailing odd byte is ignored; an empty or 1-byte span yields 0.
        for (int i = 0; i + 1 < pcm.Length; i += 2)
        {
            // The short cast sign-extends little-endian bytes, so FF FF is -1.
            int sample = (short)(pcm[i] | (pcm[i + 1] << 8));
            // Using long avoids overflow: each square is at most 2^30.
            sum += (long)sample * sample;
            samples++;
        }
        return samples == 0 ? 0 : (int)Math.Sqrt(sum / (double)samples);
    }
}
