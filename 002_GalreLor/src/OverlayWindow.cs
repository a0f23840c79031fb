using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using GalreLor.Audio;
using GalreLor.Media;

namespace GalreLor;

/// <summary>
/// Frames the shared area while this client shares its screen: a see-through, topmost window
/// whose bounds are the captured region, with the animated ring of
/// <see cref="SharingFrameRestorer"/> along its edge and a bar of sharing controls at the top.
/// Dragging the bar moves the region, the grip in the corner resizes it. The members that take
/// or give physical pixels work through the window handle, so they may be called from any thread.
/// </summary>
internal sealed class OverlayWindow : Window
{
    private static readonly TimeSpan ClickIndicatorDuration = TimeSpan.FromMilliseconds(600);
    private const int ClickRingMaxRadius = 22;
    private const double ClickRingThickness = 3;

    private readonly DisplayMonitor monitor;
    private readonly Border ring = new();
    private readonly Border bar;
    private readonly Button webViewersButton;
    private readonly Button soundButton;
    private readonly DispatcherTimer ringTimer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly ImageBrush[] ringBrushes = [RingBrush(0), RingBrush(1)];
    private int ringPhase;
    private SoundSourceOption? soundChoice;
    private IntPtr handle;
    private volatile ControlsBounds? controlsBounds;
    private volatile Click? lastClick;

    public OverlayWindow(DisplayMonitor monitor)
    {
        this.monitor = monitor;
        Title = "GalreLor - sharing";
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.CanResizeWithGrip;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;

        var stopButton = BarButton("Stop sharing");
        stopButton.Background = new SolidColorBrush(Color.FromRgb(220, 38, 38));
        stopButton.Click += (_, _) => StopSharingRequested?.Invoke();
        webViewersButton = BarButton("Web viewers");
        webViewersButton.Visibility = Visibility.Collapsed;
        webViewersButton.Click += (_, _) => WebViewersToggleRequested?.Invoke();
        soundButton = BarButton("Sound: off");
        soundButton.Click += (_, _) => OpenSoundMenu();

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        buttons.Children.Add(stopButton);
        buttons.Children.Add(webViewersButton);
        buttons.Children.Add(soundButton);
        bar = new Border
        {
            Child = buttons,
            Background = new SolidColorBrush(Color.FromArgb(230, 15, 23, 42)),
            CornerRadius = new CornerRadius(0, 0, 8, 8),
            Padding = new Thickness(6, 4, 6, 6),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Cursor = Cursors.SizeAll,
            ToolTip = "Drag to move the shared area."
        };
        // The buttons handle their own presses, so only presses on the bar itself move the window.
        bar.MouseLeftButtonDown += (_, _) => DragMove();
        bar.SizeChanged += (_, _) => UpdateControlsBounds();
        LocationChanged += (_, _) => UpdateControlsBounds();
        SizeChanged += (_, _) => UpdateControlsBounds();

        var root = new Grid();
        root.Children.Add(ring);
        root.Children.Add(bar);
        Content = root;

        ringTimer.Tick += (_, _) => ring.BorderBrush = ringBrushes[ringPhase ^= 1];
        Closed += (_, _) => ringTimer.Stop();
    }

    public event Action? StopSharingRequested;

    public event Action? WebViewersToggleRequested;

    /// <summary>Null means: share no sound.</summary>
    public event Action<SoundSourceOption?>? SoundSourceSelected;

    public Func<IReadOnlyList<SoundSourceOption>>? SoundSourcesProvider { get; set; }

    public void UpdateShareSoundButton(SoundSourceOption? choice, bool sharing)
    {
        soundChoice = choice;
        soundButton.Content = choice is null
            ? "Sound: off"
            : "Sound: " + choice.Label + (sharing ? string.Empty : " (not playing)");
    }

    public void UpdateWebViewersButton(bool available, bool allowed)
    {
        webViewersButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        webViewersButton.Content = allowed ? "Web viewers: on" : "Web viewers: off";
    }

    public void SetPhysicalCaptureBounds(int left, int top, int width, int height)
    {
        SetWindowPos(handle, HWND_TOPMOST, left, top, width, height, SWP_NOACTIVATE);
    }

    /// <summary>The window's, and so the captured region's, bounds; all zero before it is shown.</summary>
    public (int Left, int Top, int Width, int Height) GetPhysicalBounds()
    {
        if (handle == IntPtr.Zero || !GetWindowRect(handle, out RECT rect))
        {
            return (0, 0, 0, 0);
        }
        return (rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
    }

    /// <summary>
    /// Runs a change of the taskbars and puts the window back where it was, also once the work
    /// area change has been handled.
    /// </summary>
    public void PreserveBoundsDuringTaskbarChange(Action change)
    {
        var (left, top, width, height) = GetPhysicalBounds();
        change();
        if (width <= 0 || height <= 0)
        {
            return;
        }
        SetPhysicalCaptureBounds(left, top, width, height);
        Dispatcher.BeginInvoke(DispatcherPriority.Background, () => SetPhysicalCaptureBounds(left, top, width, height));
    }

    /// <summary>Marks a click at a screen position for the click indicator.</summary>
    public void ShowClick(int screenX, int screenY)
    {
        lastClick = new Click(screenX, screenY, DateTime.UtcNow);
    }

    /// <summary>True when a screen position falls on the sharing controls.</summary>
    public bool IsOverControls(int screenX, int screenY)
    {
        return controlsBounds is { } bounds
            && screenX >= bounds.Left && screenX < bounds.Right
            && screenY >= bounds.Top && screenY < bounds.Bottom;
    }

    /// <summary>
    /// A ring that widens and fades for a moment after a click, as premultiplied BGRA pixels
    /// placed in capture coordinates; null when no click is showing. Called from the capture
    /// thread.
    /// </summary>
    public ClickIndicatorSnapshot? CaptureClickIndicator(int captureWidth, int captureHeight)
    {
        Click? click = lastClick;
        if (click is null)
        {
            return null;
        }
        double progress = (DateTime.UtcNow - click.AtUtc) / ClickIndicatorDuration;
        var (left, top, _, _) = GetPhysicalBounds();
        int x = click.ScreenX - left;
        int y = click.ScreenY - top;
        if (progress >= 1 || x < 0 || y < 0 || x >= captureWidth || y >= captureHeight)
        {
            return null;
        }

        double radius = ClickRingMaxRadius * (0.4 + 0.6 * progress);
        double opacity = 1 - progress;
        int size = ClickRingMaxRadius * 2 + 4;
        double center = size / 2.0;
        var pixels = new byte[size * size * 4];
        for (int row = 0; row < size; row++)
        {
            for (int column = 0; column < size; column++)
            {
                double distance = Math.Sqrt(Math.Pow(column + 0.5 - center, 2) + Math.Pow(row + 0.5 - center, 2));
                // Full coverage within the ring, fading over one pixel at its edges.
                double coverage = Math.Clamp(ClickRingThickness / 2 + 0.5 - Math.Abs(distance - radius), 0, 1);
                double alpha = coverage * opacity;
                int offset = (row * size + column) * 4;
                // Amber (R 255, G 191, B 0), premultiplied.
                pixels[offset + 1] = (byte)(191 * alpha);
                pixels[offset + 2] = (byte)(255 * alpha);
                pixels[offset + 3] = (byte)(255 * alpha);
            }
        }
        return new ClickIndicatorSnapshot(pixels, size, size, x - size / 2, y - size / 2);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        handle = new WindowInteropHelper(this).Handle;
        // The ring is drawn in physical pixels, as the restorer looks for it.
        double scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
        ring.BorderThickness = new Thickness(SharingFrameRestorer.RingWidth / scale);
        foreach (ImageBrush brush in ringBrushes)
        {
            brush.Viewport = new Rect(0, 0, 8 / scale, 8 / scale);
        }
        ring.BorderBrush = ringBrushes[0];
        ringTimer.Start();
        SetPhysicalCaptureBounds(monitor.Left, monitor.Top, monitor.Width, monitor.Height);
    }

    private static Button BarButton(string text)
    {
        return new Button
        {
            Content = text,
            Margin = new Thickness(3, 0, 3, 0),
            Padding = new Thickness(10, 3, 10, 3),
            Foreground = Brushes.White,
            Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Arrow
        };
    }

    /// <summary>One 8 x 8 pixel tile of the ring's chequered pattern for a phase.</summary>
    private static ImageBrush RingBrush(int phase)
    {
        var pixels = new byte[8 * 8 * 4];
        for (int y = 0; y < 8; y++)
        {
            for (int x = 0; x < 8; x++)
            {
                if (SharingFrameRestorer.IsPainted(x, y, phase))
                {
                    int offset = (y * 8 + x) * 4;
                    pixels[offset] = SharingFrameRestorer.KeyB;
                    pixels[offset + 1] = SharingFrameRestorer.KeyG;
                    pixels[offset + 2] = SharingFrameRestorer.KeyR;
                    pixels[offset + 3] = 255;
                }
            }
        }
        var tile = BitmapSource.Create(8, 8, 96, 96, PixelFormats.Pbgra32, null, pixels, 8 * 4);
        var brush = new ImageBrush(tile)
        {
            TileMode = TileMode.Tile,
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, 8, 8)
        };
        RenderOptions.SetBitmapScalingMode(brush, BitmapScalingMode.NearestNeighbor);
        return brush;
    }

    private void OpenSoundMenu()
    {
        var menu = new ContextMenu { PlacementTarget = soundButton, Placement = PlacementMode.Bottom };
        var none = new MenuItem { Header = "Share no sound", IsChecked = soundChoice is null };
        none.Click += (_, _) => SoundSourceSelected?.Invoke(null);
        menu.Items.Add(none);
        foreach (SoundSourceOption option in SoundSourcesProvider?.Invoke() ?? [])
        {
            var item = new MenuItem { Header = option.Label, IsChecked = option.SameSourceAs(soundChoice) };
            item.Click += (_, _) => SoundSourceSelected?.Invoke(option);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void UpdateControlsBounds()
    {
        if (handle == IntPtr.Zero || bar.ActualWidth <= 0)
        {
            return;
        }
        // PointToScreen gives physical pixels.
        Point topLeft = bar.PointToScreen(new Point(0, 0));
        Point bottomRight = bar.PointToScreen(new Point(bar.ActualWidth, bar.ActualHeight));
        controlsBounds = new ControlsBounds((int)topLeft.X, (int)topLeft.Y, (int)Math.Ceiling(bottomRight.X), (int)Math.Ceiling(bottomRight.Y));
    }

    private sealed record Click(int ScreenX, int ScreenY, DateTime AtUtc);

    private sealed record ControlsBounds(int Left, int Top, int Right, int Bottom);

    #region Native methods

    private static readonly IntPtr HWND_TOPMOST = new(-1);
    private const uint SWP_NOACTIVATE = 0x0010;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr window, out RECT rect);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetWindowPos(IntPtr window, IntPtr insertAfter, int x, int y, int width, int height, uint flags);

    #endregion
}
