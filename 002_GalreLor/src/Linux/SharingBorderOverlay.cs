using Avalonia.Controls;

namespace GalreLor.Linux;

/// <summary>
/// The frame drawn around the screen while it is shared. It is built when sharing starts, which
/// comes with screen sharing; until then nothing creates it.
/// </summary>
internal sealed class SharingBorderOverlay : Window
{
}
