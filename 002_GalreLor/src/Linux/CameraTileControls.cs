using Avalonia.Controls;

namespace GalreLor.Linux;

/// <summary>The controls of one participant's tile in the camera grid.</summary>
internal sealed class CameraTileControls(Border root, Image picture, TextBlock name)
{
    public Border Root { get; } = root;
    public Image Picture { get; } = picture;
    public TextBlock Name { get; } = name;
}
