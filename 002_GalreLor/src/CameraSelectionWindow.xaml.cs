using System.Windows;

namespace GalreLor;

/// <summary>
/// Dialog where the user selects the camera to share.
/// </summary>
public partial class CameraSelectionWindow : Window
{
    internal CameraSelectionWindow(IReadOnlyList<CameraDeviceInfo> cameras)
    {
        InitializeComponent();
        cameraList.ItemsSource = cameras;
        // Preselecting the first camera lets Share work right away; with no cameras, TryAccept
        // does nothing.
        if (cameras.Count > 0)
        {
            cameraList.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The camera selected by the user; <c>null</c> when cancelled.
    /// </summary>
    internal CameraDeviceInfo? SelectedCamera { get; private set; }

    private void Share_Click(object sender, RoutedEventArgs e)
    {
        TryAccept();
    }

    private void CameraList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        TryAccept();
    }

    private void TryAccept()
    {
        // With nothing selected the dialog stays open, and SelectedCamera remains null.
        if (cameraList.SelectedItem is not CameraDeviceInfo camera)
        {
            return;
        }

        SelectedCamera = camera;
        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }
}
