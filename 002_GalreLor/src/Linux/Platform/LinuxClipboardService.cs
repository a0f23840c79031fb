namespace GalreLor.Linux.Platform;

/// <summary>
/// The desktop clipboard of the sharing side, read and written for a remote copy or paste. Its
/// members come with the remote clipboard; until then nothing calls it.
/// </summary>
internal sealed class LinuxClipboardService
{
}
