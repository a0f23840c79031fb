using System.IO;
using GalreLor.Core.LocalControl;

namespace GalreLor;

/// <summary>
/// One client per user and Windows session. A second start hands its room request (the
/// /Room:ID and /Pin:PIN arguments, or none) to the running client over the local room request
/// pipe and ends.
/// </summary>
internal static class SingleInstance
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long a second start waits for a client that is just closing (an update or a restart
    /// hands over this way) to release the instance.
    /// </summary>
    private static readonly TimeSpan ReleaseWait = TimeSpan.FromSeconds(10);

    private static Mutex? mutex;
    private static bool owned;

    private static string MutexName => @"Local\" + LocalRoomRequestChannel.PipeName;

    /// <summary>
    /// Takes the instance; false when another client of this user and session holds it.
    /// </summary>
    public static bool TryAcquire()
    {
        mutex ??= new Mutex(false, MutexName);
        try
        {
            owned = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            // A client that crashed left the instance free.
            owned = true;
        }
        return owned;
    }

    /// <summary>
    /// Hands the room request to the running client. True only when that client was gone after
    /// all and this process now holds the instance; false means this process ends.
    /// </summary>
    public static bool ResolveRunningInstance()
    {
        var request = ReadRoomRequest(Environment.GetCommandLineArgs().Skip(1));
        try
        {
            var response = Task.Run(() => LocalRoomRequestChannel.SendAsync(request, ConnectTimeout, CancellationToken.None))
                .GetAwaiter().GetResult();
            if (response.Status != LocalRoomRequestStatus.Entered && !string.IsNullOrWhiteSpace(response.Message))
            {
                // Modal, so the answer stays readable until this process ends.
                AlertWindow.Show(null!, "GalreLor", response.Message);
            }
            return false;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or InvalidDataException)
        {
            // No answer: the running client is closing. Wait for it to let go.
        }

        try
        {
            owned = mutex!.WaitOne(ReleaseWait);
        }
        catch (AbandonedMutexException)
        {
            owned = true;
        }
        return owned;
    }

    /// <summary>
    /// Frees the instance, so a client started next (an update, a restart) can take it.
    /// </summary>
    public static void Release()
    {
        if (!owned || mutex is null)
        {
            return;
        }

        owned = false;
        mutex.ReleaseMutex();
    }

    /// <summary>
    /// Reads /Room:ID and /Pin:PIN (case-insensitive); missing ones stay null.
    /// </summary>
    internal static LocalRoomRequest ReadRoomRequest(IEnumerable<string> arguments)
    {
        string? roomId = null;
        string? pin = null;
        foreach (string argument in arguments)
        {
            if (argument.StartsWith("/Room:", StringComparison.OrdinalIgnoreCase))
            {
                roomId = argument["/Room:".Length..];
            }
            else if (argument.StartsWith("/Pin:", StringComparison.OrdinalIgnoreCase))
            {
                pin = argument["/Pin:".Length..];
            }
        }
        return new LocalRoomRequest(roomId, pin);
    }
}
