using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia.Controls;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalreLor.Core.Configuration;
using GalreLor.Core.Connection;
using GalreLor.Core.Media;
using GalreLor.Linux;
using GalreLor.Linux.Platform;
using GalreLor.Stubs;
using QuavoVex;
using SkiaSharp;
using Xunit;

namespace GalreLor.Tests;

/// <summary>
/// The Linux client's screen and camera sharing, headless windows against the relay stand-in: the
/// X11 screen capture needs DISPLAY (as under xvfb-run), the camera is ffmpeg's test source.
/// </summary>
public sealed class LinuxMediaTests : RelayStandInTest
{
    private const string RoomId = "987654321";

    /// <summary>
    /// Windows and their controls belong to Avalonia's UI thread, so they are disposed there.
    /// </summary>
    protected override Task DisposeOneAsync(IAsyncDisposable disposable)
        => Dispatcher.UIThread.InvokeAsync(() => disposable.DisposeAsync().AsTask());

    [AvaloniaFact]
    public async Task One_window_shares_its_screen_and_the_other_shows_it_with_the_cursor_and_sends_its_camera()
    {
        // Each window gets its own settings folder and joins as a separate member.
        var (ana, ben) = (OpenWindow(), OpenWindow());
        await JoinAsync(ana);
        await JoinAsync(ben);

        // Ana shares, and Ben must get a picture of her screen.
        Click(ana, "Share screen");

        await WaitUntilAsync(() => SharedPicture(ben) is not null);
        // Xvfb starts with the pointer in the middle of its screen, which the sharer reports.
        await WaitUntilAsync(() => ben.GetVisualDescendants().OfType<Path>().Single(path => path.Parent is Canvas).IsVisible);

        // The sharer does not see its own screen; the cameras of the others take its place.
        Click(ben, "Camera");
        await WaitUntilAsync(() => CameraPictures(ana).Any(picture => picture.Source is not null));
        // A second click turns the camera off again, and its picture must leave Ana's camera
        // panel.
        Click(ben, "Camera");
        await WaitUntilAsync(() => !CameraPictures(ana).Any());
    }

    [AvaloniaFact]
    public async Task Screen_deltas_are_drawn_into_the_shown_picture_at_their_tiles()
    {
        var ben = OpenWindow();
        await JoinAsync(ben);
        var screen = new PaintedScreen();
        // The whole 256 x 256 screen, all four tiles, is painted opaque blue.
        screen.Paint(0, 0, 256, 256, 0xFF0000FF);
        var sharer = await JoinSharerAsync(screen);

        await sharer.RequestScreenShareAsync();
        await WaitUntilAsync(() => SharedPicture(ben) is not null);
        var picture = SharedPicture(ben)!;
        // (192, 64) lies in the top-right tile and (64, 64) in the top-left one, so at first they
        // match.
        Assert.True(SameColor(Pixel(picture, 192, 64), Pixel(picture, 64, 64)));
        // Only the top-right tile turns red, so only that tile should be sent as a delta.
        screen.Paint(128, 0, 128, 128, 0xFFFF0000);

        await WaitUntilAsync(() => !SameColor(Pixel(picture, 192, 64), Pixel(picture, 64, 64)));
        // The delta is drawn into the same bitmap instead of replacing it.
        Assert.Same(picture, SharedPicture(ben));
        // The tiles left unpainted must stay blue.
        Assert.True(SameColor(Pixel(picture, 64, 64), Pixel(picture, 192, 192)));
        Assert.True(SameColor(Pixel(picture, 64, 64), Pixel(picture, 64, 192)));
    }

    [AvaloniaFact]
    public void Leaving_full_screen_brings_the_sidebar_back_only_if_it_was_open_before()
    {
        var window = OpenWindow();
        var sidebar = window.GetVisualDescendants().OfType<TabControl>().Single();
        var header = window.GetVisualDescendants().OfType<AutoCompleteBox>().Single();
        var leave = window.GetVisualDescendants().OfType<Button>().Single(button => ToolTip.GetTip(button) as string == "Leave full screen");

        Click(window, "Full screen");
        Assert.False(sidebar.IsEffectivelyVisible || header.IsEffectivelyVisible);
        Assert.True(leave.IsEffectivelyVisible);
        leave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.True(sidebar.IsEffectivelyVisible && header.IsEffectivelyVisible);

        // The sidebar is closed before full screen, so leaving full screen must keep it closed.
        Click(window, "Sidebar");
        Click(window, "Full screen");
        leave.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(sidebar.IsEffectivelyVisible);
        // Once full screen is left, its leave button hides again.
        Assert.False(leave.IsEffectivelyVisible);
    }

    [Fact]
    public async Task The_camera_starts_ffmpeg_again_after_it_was_disposed()
    {
        var camera = new LinuxCameraCapture("testsrc");
        Assert.True(JpegImageInfo.TryReadSize(await camera.CaptureJpegAsync(CancellationToken.None), out _, out _));
        await camera.DisposeAsync();

        // Capturing after dispose must start ffmpeg anew instead of failing.
        var again = await camera.CaptureJpegAsync(CancellationToken.None);
        await camera.DisposeAsync();

        Assert.True(JpegImageInfo.TryReadSize(again, out var width, out var height));
        // The test expects ffmpeg's test source to give 320 x 240 frames.
        Assert.Equal((320, 240), (width, height));
    }

    /// <summary>A window whose settings point at the stand-in and name the test source as camera.</summary>
    private MainWindow OpenWindow()
    {
        var config = Directory.CreateTempSubdirectory("galrelor-config-").FullName;
        // The settings file is read from GalreLor/settings.json under the config home.
        Directory.CreateDirectory(System.IO.Path.Combine(config, "GalreLor"));
        File.WriteAllText(System.IO.Path.Combine(config, "GalreLor", "settings.json"), JsonSerializer.Serialize(new ClientSettings
        {
            ServerHost = "127.0.0.1",
            MainPort = Server.MainPort,
            AudioPort = Server.AudioPort,
            CameraDeviceName = "testsrc",
            RoomId = RoomId
        }));
        // The settings path is fixed when the window is made, so no other test's folder slips in.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        var window = new MainWindow();
        window.Show();
        Disposables.Add(window);
        return window;
    }

    private static async Task JoinAsync(MainWindow window)
    {
        // The room comes from the settings, shown in groups of three digits.
        await WaitUntilAsync(() => window.GetVisualDescendants().OfType<AutoCompleteBox>().Single().Text?.Replace(" ", "") == RoomId);
        Click(window, "Join");
        await WaitUntilAsync(() => FindButton(window, "Leave") is not null);
    }

    /// <summary>A sharer that is no window: a coordinator sharing a screen painted by the test.</summary>
    private async Task<RoomMediaCoordinator> JoinSharerAsync(PaintedScreen screen)
    {
        var connection = new AlreDexConnection();
        Disposables.Add(connection);
        Assert.Equal("READY", (await connection.ConnectAsync("127.0.0.1", Server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = "Ana" })).Action);
        var transport = new AlreDexConnectionMediaTransport(connection);
        // Only a screen capture is given, so this coordinator shares nothing else.
        var coordinator = new RoomMediaCoordinator(transport, connection.ClientId, "Ana", null, screen, null);
        Disposables.Add(coordinator);
        // Receiving starts before the coordinator starts.
        connection.StartReceiving();
        await coordinator.StartAsync();
        return coordinator;
    }

    private static Button? FindButton(MainWindow window, string label) =>
        window.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(button => button.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == label));

    private static void Click(MainWindow window, string label) =>
        FindButton(window, label)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>The picture on the screen view's stage (a canvas), while it shows.</summary>
    private static WriteableBitmap? SharedPicture(MainWindow window) =>
        window.GetVisualDescendants().OfType<Image>()
            .Where(image => image.Parent is Canvas && image.IsEffectivelyVisible).Select(image => image.Source).OfType<WriteableBitmap>().FirstOrDefault();

    private static IEnumerable<Image> CameraPictures(MainWindow window) =>
        window.GetVisualDescendants().OfType<CameraTilePanel>().Where(grid => grid.IsEffectivelyVisible)
            .SelectMany(grid => grid.GetVisualDescendants().OfType<Image>());

    private static uint Pixel(WriteableBitmap bitmap, int x, int y)
    {
        using var frame = bitmap.Lock();
        // Rows are RowBytes apart, which can exceed width × 4, so the row offset uses RowBytes;
        // each pixel is 4 bytes.
        return (uint)Marshal.ReadInt32(frame.Address + (y * frame.RowBytes) + (x * 4));
    }

    /// <summary>Alike within JPEG's error in every channel.</summary>
    private static bool SameColor(uint a, uint b) =>
        Enumerable.Range(0, 4).All(shift => Math.Abs((int)((a >> (shift * 8)) & 0xFF) - (int)((b >> (shift * 8)) & 0xFF)) < 40);

    private static async Task WaitUntilAsync(Func<bool> condition, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(condition))] string what = "")
    {
        // Polls every 50 ms and fails after 20 s. The failure message names the condition by its
        // source text.
        for (var waited = 0; !condition(); waited += 50)
        {
            Assert.True(waited < 20_000, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>A 256 x 256 screen (a 2 x 2 tile grid) the test paints; JPEG through SkiaSharp.</summary>
    private sealed class PaintedScreen : ITileDeltaScreenCapture
    {
        // Painted copy-on-write, so the capture loop never hashes a half-painted frame.
        private byte[] _pixels = new byte[256 * 256 * 4];

        public bool IsAvailable => true;
        public string AvailabilityMessage => string.Empty;
        /// <summary>
        /// This read pairs with the Volatile.Write in Paint, so a capture sees either the old array
        /// or the fully painted new one.
        /// </summary>
        private RawScreenFrame Current => new(256, 256, 256 * 4, Volatile.Read(ref _pixels));

        /// <summary>Fills a rectangle with a colour given as 0xAARRGGBB.</summary>
        public void Paint(int x, int y, int width, int height, uint argb)
        {
            // Painting a copy leaves the array a capture may be reading untouched.
            var pixels = (byte[])_pixels.Clone();
            for (var row = y; row < y + height; row++)
                for (var column = x; column < x + width; column++)
                    BitConverter.TryWriteBytes(pixels.AsSpan((row * 256 * 4) + (column * 4)), argb);
            Volatile.Write(ref _pixels, pixels);
        }

        public Task<RawScreenFrame> CaptureRawAsync(CancellationToken cancellationToken) => Task.FromResult(Current);

        public Task<byte[]> CaptureJpegAsync(CancellationToken cancellationToken) => Task.FromResult(EncodeJpeg(Current));

        public byte[] EncodeJpeg(RawScreenFrame frame) => EncodeRegionJpeg(frame, 0, 0, frame.Width, frame.Height);

        public byte[] EncodeRegionJpeg(RawScreenFrame frame, int x, int y, int width, int height)
        {
            using var image = SKImage.FromPixelCopy(new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, SKAlphaType.Premul), frame.PixelsBgra, frame.Stride);
            // Only the requested tile is cut out and encoded, as a delta needs.
            using var region = image.Subset(SKRectI.Create(x, y, width, height));
            using var data = region.Encode(SKEncodedImageFormat.Jpeg, 95);
            return data.ToArray();
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
