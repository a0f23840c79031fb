namespace GalreLor.Core.Media;

/// <summary>
/// An uncompressed 32bpp BGRA screen frame; <see cref="Stride"/> may exceed Width * 4.
/// </summary>
public sealed class RawScreenFrame
{
    public RawScreenFrame(int width, int height, int stride, byte[] pixelsBgra)
    {
        ArgumentNullException.ThrowIfNull(pixelsBgra);
        Width = width;
        Height = height;
        Stride = stride;
        PixelsBgra = pixelsBgra;
    }

    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public byte[] PixelsBgra { get; }
}
