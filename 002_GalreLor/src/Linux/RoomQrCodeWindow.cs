/*
 * Shows a URL both as a QR code and as selectable text, so the link can be scanned or copied. The
 * constructor renders the code once through QRCoder into a bitmap and keeps the URL in a field. It
 * stacks the title, the framed image, a read-only URL box, a status line and the buttons in one
 * column. The copy button writes the stored URL to the window's clipboard and reports any problem
 * in the shared status line instead of throwing. Escape or the Close button dismisses the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalreLor.Linux;

internal sealed class RoomQrCodeWindow : Window
{
    /// <summary>
    /// Holds the URL the window was built with, so copying uses it regardless of what the text box
    /// shows.
    /// </summary>
    private readonly string _url;
    /// <summary>
    /// Stays empty until a copy attempt fails or finds no clipboard. It is a field because both the
    /// layout and CopyLinkAsync use it.
    /// </summary>
    private readonly TextBlock _statusText = new() { Foreground = Brush.Parse("#ff7b72"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public RoomQrCodeWindow(string url)
    {
        _url = url;
        Title = "Join from a browser";
        SizeToContent = SizeToContent.WidthAndHeight;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#10151d");
        // Escape closes the window, the same as the Close button.
        KeyDown += (_, eventArgs) =>
        {
            if (eventArgs.Key == Key.Escape)
                Close();
        };
        var title = new TextBlock
        {
            Text = "Scan to open this room in a browser",
            Foreground = Brush.Parse("#f1f5f9"),
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };
        // The bitmap is drawn at 20 pixels per module, and Stretch.Uniform scales it into the
        // 260-square box without distortion.
        var image = new Image
        {
            Source = RenderQrCode(url),
            Width = 260,
            Height = 260,
            Stretch = Stretch.Uniform
        };
        // The white frame and its padding give the dark modules a light margin against the dark
        // window background.
        var imageFrame = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(7),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = image
        };
        var urlBox = new TextBox
        {
            Text = url,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            Background = Brush.Parse("#0b1220"),
            Foreground = Brush.Parse("#cbd5e1"),
            BorderBrush = Brush.Parse("#334155"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8, 6),
            FontSize = 12,
            Margin = new Thickness(0, 14, 0, 0)
        };
        var copyButton = CreateButton("Copy link", "#2d77ff");
        // An async lambda handler; CopyLinkAsync catches clipboard failures itself and shows them
        // in the status line.
        copyButton.Click += async (_, _) => await CopyLinkAsync(copyButton);
        var closeButton = CreateButton("Close", "#334155");
        closeButton.Click += (_, _) => Close();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 14, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { copyButton, closeButton }
        };
        // The fixed column width of 320, together with SizeToContent.WidthAndHeight, sets the
        // window size. Long URLs wrap inside the text box instead of widening the window.
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Width = 320,
            Children = { title, imageFrame, urlBox, _statusText, buttons }
        };
    }

    /// <summary>
    /// ECC level Q lets a reader recover the content with roughly a quarter of the code damaged.
    /// GetGraphic(20) draws each module as a 20-pixel square PNG block.
    /// </summary>
    private static Avalonia.Media.Imaging.Bitmap RenderQrCode(string url)
    {
        using var generator = new QRCoder.QRCodeGenerator();
        using var data = generator.CreateQrCode(url, QRCoder.QRCodeGenerator.ECCLevel.Q);
        var png = new QRCoder.PngByteQRCode(data).GetGraphic(20);
        using var stream = new MemoryStream(png);
        return new Avalonia.Media.Imaging.Bitmap(stream);
    }

    private async Task CopyLinkAsync(Button copyButton)
    {
        // GetTopLevel on the window returns the window itself. Its Clipboard can be null, and in
        // that case the problem is reported instead of attempting the copy.
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null)
        {
            _statusText.Text = "This desktop offers no clipboard access.";
            return;
        }

        try
        {
            await clipboard.SetTextAsync(_url);
            // On success the button label changes to "Copied" and stays that way for the window's
            // lifetime, and any earlier error text is cleared.
            copyButton.Content = "Copied";
            _statusText.Text = string.Empty;
        }
        catch (Exception exception)
        {
            // Any exception from the clipboard call is shown in the status line rather than
            // escaping the click handler.
            _statusText.Text = "The link could not be copied: " + exception.Message;
        }
    }

    /// <summary>
    /// Gives both buttons the same style; only the label and the fill vary.
    /// </summary>
    private static Button CreateButton(string text, string background)
    {
        return new Button
        {
            Content = text,
            Background = Brush.Parse(background),
            Foreground = Brushes.White,
            Padding = new Thickness(15, 9),
            MinWidth = 90
        };
    }
}
