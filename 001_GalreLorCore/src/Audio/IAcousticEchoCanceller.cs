/*
 * Declares a disposable echo canceller that reports its audio format and a health verdict and
 * hands out processed 16-bit samples.
 */
namespace GalreLor.Core.Audio;

public enum EchoCancellerHealth
{
    Unknown,
    Healthy,
    Ineffective,
}

public interface IAcousticEchoCanceller : IDisposable
{
    AudioFormat Format { get; }
    EchoCancellerHealth Health { get; }
    ReadOnlySpan<short> ReadProcessed();
}
