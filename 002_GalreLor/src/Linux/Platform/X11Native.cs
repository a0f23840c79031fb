using System.Runtime.InteropServices;

namespace GalreLor.Linux.Platform;

/// <summary>
/// The few Xlib and X Shape calls the client makes on a display connection of its own: where the
/// pointer is on the shared screen, and the frame shape of the sharing border.
/// </summary>
internal static class X11Native
{
    private const string Xlib = "libX11.so.6";
    private const int ShapeBounding = 0;
    private const int ShapeSet = 0;
    private const int Unsorted = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct XRectangle(int x, int y, int width, int height)
    {
        public short X = (short)x;
        public short Y = (short)y;
        public ushort Width = (ushort)width;
        public ushort Height = (ushort)height;
    }

    /// <summary>Opens the display DISPLAY names; IntPtr.Zero when there is none.</summary>
    [DllImport(Xlib)]
    public static extern IntPtr XOpenDisplay(IntPtr displayName);

    [DllImport(Xlib)]
    public static extern int XCloseDisplay(IntPtr display);

    [DllImport(Xlib)]
    private static extern int XDefaultScreen(IntPtr display);

    [DllImport(Xlib)]
    private static extern IntPtr XDefaultRootWindow(IntPtr display);

    [DllImport(Xlib)]
    private static extern int XDisplayWidth(IntPtr display, int screen);

    [DllImport(Xlib)]
    private static extern int XDisplayHeight(IntPtr display, int screen);

    [DllImport(Xlib)]
    private static extern int XQueryPointer(IntPtr display, IntPtr window, out IntPtr root, out IntPtr child,
        out int rootX, out int rootY, out int windowX, out int windowY, out uint mask);

    [DllImport(Xlib)]
    private static extern int XFlush(IntPtr display);

    [DllImport("libXext.so.6")]
    private static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int destinationKind, int xOffset, int yOffset,
        XRectangle[] rectangles, int count, int operation, int ordering);

    /// <summary>The pointer as fractions (0..1) of the whole screen, which is what x11grab shares.</summary>
    public static bool TryGetPointer(IntPtr display, out double x, out double y)
    {
        var screen = XDefaultScreen(display);
        var found = XQueryPointer(display, XDefaultRootWindow(display), out _, out _, out var rootX, out var rootY, out _, out _, out _) != 0;
        x = (double)rootX / XDisplayWidth(display, screen);
        y = (double)rootY / XDisplayHeight(display, screen);
        return found;
    }

    /// <summary>Cuts a window down to a frame of <paramref name="thickness"/> pixels along its edges.</summary>
    public static void ShapeToFrame(IntPtr display, IntPtr window, int width, int height, int thickness)
    {
        XRectangle[] edges =
        [
            new(0, 0, width, thickness),
            new(0, height - thickness, width, thickness),
            new(0, 0, thickness, height),
            new(width - thickness, 0, thickness, height),
        ];
        XShapeCombineRectangles(display, window, ShapeBounding, 0, 0, edges, edges.Length, ShapeSet, Unsorted);
        XFlush(display);
    }
}
