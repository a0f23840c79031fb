using QuavoVex;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GalreLor.Linux.Platform
{
    internal interface IRemoteInputService : IDisposable
    {
        bool IsAvailable { get; }
        string AvailabilityMessage { get; }
        bool CanBeEnabled { get; }

        /// <summary>
        /// Injects one remote input message; the width and height let the implementation scale
        /// remote coordinates to this screen.
        /// </summary>
        Task InjectAsync(RalbeZo message, int screenWidth, int screenHeight, CancellationToken cancellationToken = default);
        Task PressCtrlCombinationAsync(int windowsVirtualKey, CancellationToken cancellationToken = default);
        /// <summary>
        /// Releases every key still held.
        /// </summary>
        Task ReleaseAllAsync(CancellationToken cancellationToken = default);
    }
}
