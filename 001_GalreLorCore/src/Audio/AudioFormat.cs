namespace GalreLor.Core.Audio;

/// <summary>
/// A signed 16-bit PCM format; <see cref="Wire"/> is the 16 kHz mono format the audio channel carries.
/// </summary>
public sealed class AudioFormat
{
    public static readonly AudioFormat Wire = new(16000, 1, 16);

    public AudioFormat(int sampleRate, int channels, int bitsPerSample)
    {
        SampleRate = sampleRate;
        Channels = channels;
        BitsPerSample = bitsPerSample;
    }

    public int SampleRate { get; }
    public int Channels { get; }
    public int BitsPerSample { get; }
    public int BytesPerSample => BitsPerSample / 8;
    public int BytesPerSecond => SampleRate * Channels * BytesPerSample;

    /// <summary>Whole frames for the duration, so 20 ms of <see cref="Wire"/> is 640 bytes.</summary>
    public int BytesForDuration(int milliseconds) =>
        (int)((long)SampleRate * milliseconds / 1000) * Channels * BytesPerSample;

    public double DurationMilliseconds(int bytes) => bytes * 1000.0 / BytesPerSecond;
}
