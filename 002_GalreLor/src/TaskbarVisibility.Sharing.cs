namespace GalreLor;

internal static partial class TaskbarVisibility
{
    private const int SW_HIDE = 0;

    private static bool hiddenForSharing;

    /// <summary>
    /// Hides the taskbars while this client shares its screen and shows them again afterwards;
    /// a call that changes nothing leaves them alone.
    /// </summary>
    public static void SetSharing(bool sharing)
    {
        if (sharing == hiddenForSharing)
        {
            return;
        }

        hiddenForSharing = sharing;
        foreach (IntPtr taskbar in FindTaskbars())
        {
            ShowWindow(taskbar, sharing ? SW_HIDE : SW_SHOW);
        }
    }
}
