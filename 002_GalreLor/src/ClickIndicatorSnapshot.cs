/*
 * Immutable record pairing a raw pixel buffer with its dimensions and left/top position.
 */
namespace GalreLor;

/// <summary>
/// Record equality compares the Pixels array by reference, not by contents.
/// </summary>
internal sealed record ClickIndicatorSnapshot(
    byte[] Pixels,
    int PixelWidth,
    int PixelHeight,
    int Left,
    int Top);
