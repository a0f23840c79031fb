/*
 * Shows a styled notification: the private constructor fills in the heading and message, shows the
 * licence button only when a licence URL is given, and colours the icon by alert kind. Show and
 * ShowLicenceRequired open it modally over an owner window, while ShowNotice opens it modeless,
 * topmost and centred on screen. The OK button, the Enter key and the licence button each close
 * it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace GalreLor;

/// <summary>
/// Notification window used for information, warnings, errors and licence messages.
/// </summary>
public partial class AlertWindow : Window
{
    private readonly string? licenceUrl;

    private AlertWindow(string heading, string message, AlertKind kind, string? licenceUrl)
    {
        InitializeComponent();
        Title = heading;
        txtHeading.Text = heading;
        txtMessage.Text = message;
        this.licenceUrl = licenceUrl;
        // A null or whitespace URL collapses the button; Show and ShowNotice pass null, so only
        // ShowLicenceRequired can show it.
        btnLicence.Visibility = string.IsNullOrWhiteSpace(licenceUrl) ? Visibility.Collapsed : Visibility.Visible;
        ApplyKind(kind);
    }

    /// <summary>
    /// Shows a modal Windows notification.
    /// </summary>
    internal static void Show(Window owner, string heading, string message, AlertKind kind = AlertKind.Information)
    {
        new AlertWindow(heading, message, kind, null) { Owner = owner }.ShowDialog();
    }

    /// <summary>
    /// Shows the licence-required notification.
    /// </summary>
    internal static void ShowLicenceRequired(Window owner, string featureLine, string licenceUrl,
        string? demoSummary = null)
    {
        // Without a demo summary the text is just the feature line; otherwise a blank line, the
        // summary and the closing sentence follow it.
        var detail = string.IsNullOrWhiteSpace(demoSummary)
            ? featureLine
            : featureLine + "\n\n" + demoSummary + "\nA licence removes every limit.";
        new AlertWindow("Available with a licence", detail, AlertKind.Information, licenceUrl) { Owner = owner }
            .ShowDialog();
    }

    /// <summary>
    /// Shows a modeless notification for status messages.
    /// </summary>
    internal static void ShowNotice(string heading, string message)
    {
        new AlertWindow(heading, message, AlertKind.Information, null)
            { Topmost = true, ShowInTaskbar = true, WindowStartupLocation = WindowStartupLocation.CenterScreen }.Show();
    }

    private void ApplyKind(AlertKind kind)
    {
        // Any kind other than Warning or Error falls through to the Information styling.
        var (category, icon, color) = kind switch
        {
            AlertKind.Warning => ("Warning", "warning.svg", Color.FromRgb(0x45, 0x2F, 0x0A)),
            AlertKind.Error => ("Error", "error.svg", Color.FromRgb(0x45, 0x0A, 0x0A)),
            _ => ("Information", "info.svg", Color.FromRgb(0x31, 0x2E, 0x81))
        };
        txtCategory.Text = category;
        imgIcon.Source = MainWindow.LoadSvgIcon(icon, 21).Source;
        iconBackground.Background = new SolidColorBrush(color);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        btnOk.Focus();
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Licence_Click(object? sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(licenceUrl))
        {
            try
            {
                // UseShellExecute makes the shell open the URL with its default handler; a launch
                // failure is ignored, so the window still closes.
                Process.Start(new ProcessStartInfo(licenceUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        Close();
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The preview event reaches the window before the focused control, so Enter closes from
        // any control.
        if (e.Key == System.Windows.Input.Key.Enter)
        {
            Close();
        }
    }
}
