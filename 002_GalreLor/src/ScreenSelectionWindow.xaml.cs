using System.Windows;

namespace GalreLor;

public partial class ScreenSelectionWindow : Window
{
    /// <summary>
    /// Set only when a monitor button is clicked, so it holds a real value only after the dialog
    /// returns true.
    /// </summary>
    internal DisplayMonitor SelectedMonitor { get; private set; } = null!;

    internal ScreenSelectionWindow(IReadOnlyList<DisplayMonitor> monitors)
    {
        InitializeComponent();
        monitorItems.ItemsSource = monitors;

        // Sized from the work area (the screen minus the taskbar and other reserved edges) rather than
        // SystemParameters.PrimaryScreen*, which report device pixels and come out far larger than the actual
        // screen on HiDPI displays, making the window show up massively oversized.
        Width  = Math.Min(1000, Math.Max(560, SystemParameters.WorkArea.Width - 80));
        // The work-area size minus 80 is kept between 560 and 1000 wide and 420 and 650 high; a
        // 1280x680 work area gives 1000 by 600.
        Height = Math.Min(650,  Math.Max(420, SystemParameters.WorkArea.Height - 80));
    }

    private void Monitor_Click(object sender, RoutedEventArgs e)
    {
        // The button's DataContext is the monitor from the list it was generated for.
        if (sender is not FrameworkElement { DataContext: DisplayMonitor monitor })
            return;

        SelectedMonitor = monitor;
        // Setting DialogResult closes a window shown with ShowDialog.
        DialogResult = true;
    }
}
