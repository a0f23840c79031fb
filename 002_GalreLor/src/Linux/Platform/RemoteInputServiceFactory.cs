using QuavoVex;

namespace GalreLor.Linux.Platform;

/// <summary>Picks the remote-input backend for this session.</summary>
internal static class RemoteInputServiceFactory
{
    /// <summary>
    /// xdotool (Debian package xdotool) injects into the X11 display of this session; without a
    /// display or without the tool, control cannot be handed over.
    /// </summary>
    public static IRemoteInputService Create()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            return new UnavailableRemoteInputService("Remote input needs an X11 display; DISPLAY is not set.");
        return ExecutableLocator.Find("xdotool") is { } xdotool
            ? new XdotoolRemoteInputService(xdotool)
            : new UnavailableRemoteInputService("Remote input needs xdotool (Debian package xdotool).");
    }
}

/// <summary>
/// Stands for a desktop where input cannot be injected: control cannot be handed over, and an
/// injection attempt fails with the reason.
/// </summary>
internal sealed class UnavailableRemoteInputService(string reason) : IRemoteInputService
{
    public bool IsAvailable => false;
    public string AvailabilityMessage => reason;
    public bool CanBeEnabled => false;

    public Task InjectAsync(RalbeZo message, int screenWidth, int screenHeight, CancellationToken cancellationToken = default) =>
        Task.FromException(new InvalidOperationException(reason));

    public Task PressCtrlCombinationAsync(int windowsVirtualKey, CancellationToken cancellationToken = default) =>
        Task.FromException(new InvalidOperationException(reason));

    /// <summary>Nothing is ever pressed, so nothing is left to release.</summary>
    public Task ReleaseAllAsync(CancellationToken cancellationToken = default) => Task.CompletedTask;

    public void Dispose()
    {
    }
}
