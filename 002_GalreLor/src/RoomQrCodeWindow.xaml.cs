using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using QRCoder;

namespace GalreLor;

/// <summary>Shows the link to a newly created room as a QR code, for joining from a phone.</summary>
/// <remarks>
/// QRCoder renders locally, so the link never leaves the machine to become a scannable picture.
/// </remarks>
public partial class RoomQrCodeWindow : Window
{
    private readonly string _url;

    public RoomQrCodeWindow(string url)
    {
        InitializeComponent();

        _url   = url;
        txtUrl.Text       = url;
        imgQrCode.Source  = RenderQrCode(url);
    }

    private static BitmapImage RenderQrCode(string url)
    {
        using var generator = new QRCodeGenerator();

        // Error-correction level Q keeps the code readable when part of the printed or displayed
        // image is damaged.
        using var data    = generator.CreateQrCode(url, QRCodeGenerator.ECCLevel.Q);
        // At 20 pixels a module the bitmap is drawn larger than the 320-pixel Image, which
        // nearest-neighbour scaling then shrinks without blurring module edges. Quiet zones are
        // off; the window margin supplies the white border.
        var       png     = new PngByteQRCode(data).GetGraphic(pixelsPerModule: 20, drawQuietZones: false);

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the image no longer depends on the
        // stream afterwards.
        image.CacheOption   = BitmapCacheOption.OnLoad;
        image.StreamSource  = new MemoryStream(png);
        image.EndInit();
        // Freezing makes the bitmap read-only and usable from any thread.
        image.Freeze();

        return image;
    }

    private void CopyLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Clipboard access can fail while another program holds the clipboard, which is why
            // the error is shown rather than thrown.
            Clipboard.SetText(_url);
            btnCopyLink.Content = "Copied";
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "The link could not be copied:\n" + ex.Message, "Copy link", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)                  => Close();
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Escape) Close(); }
}
