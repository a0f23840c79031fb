namespace GalreLor.Core.Media;

/// <summary>A tile's place in the video grid; <c>default</c> is an empty tile.</summary>
public readonly record struct TileRect(double Left, double Top, double Width, double Height)
{
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
