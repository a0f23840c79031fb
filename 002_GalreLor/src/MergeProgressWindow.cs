using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalreLor;

/// <summary>
/// Shown while a stopped recording is finalized and merged. The user cannot close it; it closes
/// when the work is done.
/// </summary>
internal sealed class MergeProgressWindow : Window
{
    private bool closingFromCode;

    public MergeProgressWindow()
    {
        Title = "Session recording";
        Width = 380;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.ToolWindow;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = new SolidColorBrush(Color.FromRgb(15, 23, 42));

        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock
        {
            Text = "Saving the recording. This can take a moment for long sessions.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 8)
        });
        content.Children.Add(new ProgressBar { Height = 16, IsIndeterminate = true });
        Content = content;
    }

    public void CloseFromCode()
    {
        closingFromCode = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        e.Cancel = !closingFromCode;
        base.OnClosing(e);
    }
}
