/*
 * Lists what a recording captures: room playback or the microphone.
 */
namespace GalreLor.Core.Audio;

public enum RecordingAudioSource
{
    RoomPlayback,
    Microphone,
}
