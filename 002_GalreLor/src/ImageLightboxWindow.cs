using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalreLor;

/// <summary>
/// Shows a chat image large, scaled to fit; a click that starts on it, or Escape, closes it. The
/// button-up of the click that opened it, which lands here, does not.
/// </summary>
internal sealed class ImageLightboxWindow : Window
{
    public ImageLightboxWindow(string path)
    {
        Title = Path.GetFileName(path);
        Width = SystemParameters.WorkArea.Width * 0.8;
        Height = SystemParameters.WorkArea.Height * 0.8;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.Black;

        // OnLoad reads the whole file now, so the file is not kept locked while the window is open.
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.UriSource = new Uri(path);
        image.EndInit();
        image.Freeze();

        Content = new Image { Source = image, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Margin = new Thickness(8) };
        MouseLeftButtonDown += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }
}
