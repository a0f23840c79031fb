namespace GalreLor.Linux.Platform;

/// <summary>
/// Marks the controller's clicks on the shared screen. Its members come with screen sharing;
/// until then nothing calls it.
/// </summary>
internal sealed class SharedClickIndicatorRenderer
{
}
