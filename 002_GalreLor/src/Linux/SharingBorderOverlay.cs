using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using GalreLor.Linux.Platform;

namespace GalreLor.Linux;

/// <summary>
/// The frame drawn around the screen while it is shared: a window over the whole screen that X
/// Shape cuts down to its edges, so everything inside stays visible and takes the clicks. Where the
/// window is not an X11 window there is no frame to cut, and it closes again at once.
/// </summary>
internal sealed class SharingBorderOverlay : Window
{
    private const int FrameThickness = 4;

    public SharingBorderOverlay(PixelRect screen, double scaling)
    {
        SystemDecorations = SystemDecorations.None;
        Topmost = true;
        ShowActivated = false;
        ShowInTaskbar = false;
        CanResize = false;
        Background = Brush.Parse("#22C55E");
        WindowStartupLocation = WindowStartupLocation.Manual;
        Position = screen.Position;
        Width = screen.Width / scaling;
        Height = screen.Height / scaling;
        Opened += (_, _) => CutToFrame(screen.Width, screen.Height);
    }

    private void CutToFrame(int width, int height)
    {
        var window = TryGetPlatformHandle() is { HandleDescriptor: "XID" } handle ? handle.Handle : IntPtr.Zero;
        var display = window == IntPtr.Zero ? IntPtr.Zero : X11Native.XOpenDisplay(IntPtr.Zero);
        if (display == IntPtr.Zero)
        {
            Close();
            return;
        }
        X11Native.ShapeToFrame(display, window, width, height, FrameThickness);
        X11Native.XCloseDisplay(display);
    }
}
