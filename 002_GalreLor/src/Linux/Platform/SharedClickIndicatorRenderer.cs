namespace GalreLor.Linux.Platform;

/// <summary>
/// Marks the controller's clicks on the shared screen.
/// </summary>
internal sealed class SharedClickIndicatorRenderer
{
}
