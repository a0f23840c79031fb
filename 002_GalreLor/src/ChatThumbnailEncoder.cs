using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalreLor.Core.Chat;

namespace GalreLor;

/// <summary>
/// Chat images for the saved chat page: a JPEG at twice the width it is shown at, as base64.
/// </summary>
internal static class ChatThumbnailEncoder
{
    public static string Encode(string path)
    {
        return Convert.ToBase64String(EncodeJpeg(path, ChatHtmlExport.EmbeddedImageWidth * 2).Jpeg);
    }

    /// <summary>
    /// The image as JPEG, scaled down to at most <paramref name="maxWidth"/> pixels wide; a
    /// narrower image keeps its size.
    /// </summary>
    internal static (byte[] Jpeg, int PixelWidth, int PixelHeight) EncodeJpeg(string path, int maxWidth)
    {
        BitmapSource image;
        using (var stream = File.OpenRead(path))
        {
            image = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        }

        if (image.PixelWidth > maxWidth)
        {
            double scale = (double)maxWidth / image.PixelWidth;
            image = new TransformedBitmap(image, new ScaleTransform(scale, scale));
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var output = new MemoryStream();
        encoder.Save(output);
        return (output.ToArray(), image.PixelWidth, image.PixelHeight);
    }
}
