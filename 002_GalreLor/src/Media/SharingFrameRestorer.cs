using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace GalreLor.Media;

/// <summary>
/// Heals the ring-overlay bleed: screen capture can return the border overlay's
/// key-coloured fill in the outermost rows of the frame. Any captured pixel in the
/// scanned border that is still that colour is re-set to the last good colour seen
/// at the same position, or to the interior pixel nearest to it when no good colour
/// exists yet.
/// </summary>
internal sealed class SharingFrameRestorer
{
    // The border overlay fill colour.
    internal const byte KeyR = 0xEE;
    internal const byte KeyG = 0x11;
    internal const byte KeyB = 0x22;

    private uint[] _previous = [];
    private int _width;
    private int _height;

    // True when (x, y) lies on a painted 4px cell for the given phase; alternating
    // the phase is what animates the border.
    internal static bool IsPainted(int x, int y, int phase)
    {
        // + binds tighter than &, so the parity of the summed cell coordinates plus phase is
        // tested. Example: x=5, y=0, phase=0 gives 1+0+0=1, so the cell is not painted, and
        // phase=1 paints it.
        return ((x >> 2) + (y >> 2) + phase & 1) == 0;
    }

    internal const int RingWidth = 4;
    // Scanning one pixel wider than the ring absorbs scaling differences; genuine
    // remote content rarely matches the key colour within the tolerance.
    private const int ScanWidth = 5;
    private const int KeyTolerance = 6;

    public void Restore(Bitmap bitmap)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        // The clamp in RestorePixel needs ScanWidth <= width-1-ScanWidth, so frames of 10 pixels
        // or fewer on either side are left untouched. Otherwise Math.Clamp would throw.
        if (width <= ScanWidth * 2 || height <= ScanWidth * 2)
        {
            return;
        }

        // Each history slot maps to one border position for a given size, so any size change drops
        // the old history.
        if (width != _width || height != _height)
        {
            _width = width;
            _height = height;
            // The top and bottom strips hold 2*5*width pixels and each of the remaining height-10
            // rows holds 10, giving 10*(width+height-10). Example: 100x50 gives 1400 slots, filled
            // in the same order as the loop below.
            _previous = new uint[ScanWidth * 2 * (width + height - ScanWidth * 2)];
        }

        var data = bitmap.LockBits(
            new System.Drawing.Rectangle(0, 0, width, height),
            ImageLockMode.ReadWrite,
            PixelFormat.Format32bppArgb);

        try
        {
            var index = 0;
            for (var y = 0; y < height; y++)
            {
                if (y < ScanWidth || y >= height - ScanWidth)
                {
                    for (var x = 0; x < width; x++)
                    {
                        RestorePixel(data, x, y, index++);
                    }
                }
                else
                {
                    for (var x = 0; x < ScanWidth; x++)
                    {
                        RestorePixel(data, x, y, index++);
                    }

                    for (var x = width - ScanWidth; x < width; x++)
                    {
                        RestorePixel(data, x, y, index++);
                    }
                }
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private void RestorePixel(BitmapData data, int x, int y, int index)
    {
        var address = IntPtr.Add(data.Scan0, y * data.Stride + x * 4);
        // With Format32bppArgb, a little-endian read puts blue in the low byte and alpha in the
        // high byte.
        var bgra = (uint)Marshal.ReadInt32(address);
        if (!IsKeyColor(bgra))
        {
            // Only non-key pixels are recorded, so a key-coloured pixel never becomes its own
            // replacement.
            _previous[index] = bgra;
            return;
        }

        var replacement = _previous[index];
        // Zero marks a slot with nothing recorded since the last resize. A recorded pixel whose
        // value is 0 is treated the same way.
        if (replacement == 0)
        {
            var nearestX = Math.Clamp(x, ScanWidth, _width - 1 - ScanWidth);
            var nearestY = Math.Clamp(y, ScanWidth, _height - 1 - ScanWidth);
            replacement = (uint)Marshal.ReadInt32(
                IntPtr.Add(data.Scan0, nearestY * data.Stride + nearestX * 4));
        }

        Marshal.WriteInt32(address, (int)replacement);
    }

    private static bool IsKeyColor(uint bgra)
    {
        var blue = (int)(bgra & 0xFF);
        var green = (int)((bgra >> 8) & 0xFF);
        var red = (int)((bgra >> 16) & 0xFF);

        return Math.Abs(red - KeyR) <= KeyTolerance
            && Math.Abs(green - KeyG) <= KeyTolerance
            && Math.Abs(blue - KeyB) <= KeyTolerance;
    }
}
