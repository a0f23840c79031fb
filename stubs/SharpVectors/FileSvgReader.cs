// Stand-in for SharpVectors (not served here): FileSvgReader.Read(Stream) and WpfDrawingSettings, the only
// members the client calls. The SVG is rendered through the served Svg package into a bitmap that the
// returned WPF drawing shows at the SVG's own size.
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace SharpVectors.Renderers.Wpf
{
    /// <summary>
    /// Drawing options; the stand-in renders with its defaults.
    /// </summary>
    public sealed class WpfDrawingSettings
    {
        /// <summary>
        /// Gets or sets how many device pixels one SVG unit gets when the drawing is rendered.
        /// </summary>
        public double PixelsPerUnit { get; set; } = 4;
    }
}

namespace SharpVectors.Converters
{
    using SharpVectors.Renderers.Wpf;

    /// <summary>
    /// Reads an SVG document into a WPF drawing.
    /// </summary>
    public sealed class FileSvgReader
    {
        private readonly WpfDrawingSettings settings;

        public FileSvgReader(WpfDrawingSettings settings)
        {
            this.settings = settings;
        }

        /// <summary>
        /// Reads the SVG in the stream into a frozen drawing.
        /// </summary>
        public DrawingGroup Read(Stream stream)
        {
            var document = SvgDocument.Open<SvgDocument>(stream);
            var size = document.GetDimensions();
            var width = Math.Max(1, (int)Math.Ceiling(size.Width * settings.PixelsPerUnit));
            var height = Math.Max(1, (int)Math.Ceiling(size.Height * settings.PixelsPerUnit));

            BitmapSource image;
            using (var bitmap = document.Draw(width, height))
            {
                var data = bitmap.LockBits(
                    new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.ReadOnly,
                    System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                try
                {
                    image = BitmapSource.Create(
                        data.Width, data.Height, 96, 96, PixelFormats.Pbgra32, null,
                        data.Scan0, data.Stride * data.Height, data.Stride);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }

            DrawingGroup drawing = new();
            drawing.Children.Add(new ImageDrawing(image, new Rect(0, 0, size.Width, size.Height)));
            drawing.Freeze();
            return drawing;
        }
    }
}
