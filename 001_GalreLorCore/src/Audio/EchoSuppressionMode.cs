/*
 * Lists two echo suppression choices: an echo canceller or half-duplex ducking.
 */
namespace GalreLor.Core.Audio;

public enum EchoSuppressionMode
{
    EchoCanceller,
    HalfDuplexDucking,
}
