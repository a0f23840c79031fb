using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalreLor;

/// <summary>
/// Shows how much of an update has been downloaded.
/// </summary>
internal sealed class UpdateProgressWindow : Window
{
    private readonly ProgressBar progressBar = new() { Height = 16, Maximum = 1 };
    private readonly TextBlock status = new() { Text = "Downloading the update...", Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 8) };

    public UpdateProgressWindow()
    {
        Title = "GalreLor Update";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(status);
        content.Children.Add(progressBar);
        Content = content;
    }

    /// <summary>
    /// E.g. 5,242,880 of 20,971,520 bytes shows "5.0 of 20.0 MB" and a quarter-filled bar.
    /// </summary>
    public void ReportProgress(long bytesReceived, long totalBytes)
    {
        progressBar.Value = totalBytes > 0 ? (double)bytesReceived / totalBytes : 0;
        status.Text = $"Downloading the update... {bytesReceived / 1048576.0:F1} of {totalBytes / 1048576.0:F1} MB";
    }
}
