using QuavoVex;

namespace GalreLor.Linux.Platform;

/// <summary>Picks the remote-input backend for this session.</summary>
internal static class RemoteInputServiceFactory
{
    public static IRemoteInputService Create() =>
        new UnavailableRemoteInputService("Remote input cannot be injected on this desktop yet.");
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
