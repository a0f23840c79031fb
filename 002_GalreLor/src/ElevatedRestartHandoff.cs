using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace GalreLor;

/// <summary>
/// Hands a session over to a copy of the client started with administrator rights. The running
/// client writes its <see cref="ElevatedRestartState"/> to a file and starts the new copy with
/// <c>/ElevatedRestart:&lt;file&gt;</c>; the new copy waits in <see cref="PrepareAsync"/> until the
/// old one commits the hand-over by closing, then rejoins the same room.
/// </summary>
internal static class ElevatedRestartHandoff
{
    private const string ArgumentPrefix = "/ElevatedRestart:";

    /// <summary>
    /// How long the new copy waits for the old one to hand over before it starts on its own.
    /// </summary>
    private static readonly TimeSpan CommitWait = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The state taken over from the previous client; null for an ordinary start.
    /// </summary>
    public static ElevatedRestartState? Pending { get; private set; }

    /// <summary>
    /// True when this start continues a committed hand-over; <see cref="Pending"/> then holds its
    /// state. A hand-over that is not committed in time leaves this an ordinary start.
    /// </summary>
    public static async Task<bool> PrepareAsync(string[] args)
    {
        string? path = args.FirstOrDefault(arg => arg.StartsWith(ArgumentPrefix, StringComparison.OrdinalIgnoreCase))?[ArgumentPrefix.Length..];
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            using var committed = EventWaitHandle.OpenExisting(EventName(path));
            if (!await Task.Run(() => committed.WaitOne(CommitWait)))
            {
                return false;
            }

            Pending = Read(path);
            return true;
        }
        catch (WaitHandleCannotBeOpenedException)
        {
            // The client that started this copy is gone without handing over.
            return false;
        }
        finally
        {
            try
            {
                File.Delete(path);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Writes the state and starts the client again with administrator rights. The returned lease
    /// is committed when this client closes; disposing it without a commit abandons the hand-over.
    /// A declined elevation prompt throws a Win32Exception with code 1223.
    /// </summary>
    public static Lease Begin(ElevatedRestartState state)
    {
        string directory = Path.Combine(Path.GetTempPath(), "GalreLor", "Restart");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".json.gz");
        using (var file = File.Create(path))
        using (var zip = new GZipStream(file, CompressionLevel.Optimal))
        {
            JsonSerializer.Serialize(zip, state);
        }

        var committed = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(path));
        try
        {
            var startInfo = new ProcessStartInfo(Environment.ProcessPath ?? throw new InvalidOperationException("The client's own path is unknown."))
            {
                UseShellExecute = true,
                Verb = "runas"
            };
            startInfo.ArgumentList.Add(ArgumentPrefix + path);
            Process.Start(startInfo);
        }
        catch
        {
            committed.Dispose();
            File.Delete(path);
            throw;
        }

        return new Lease(committed, path);
    }

    private static ElevatedRestartState Read(string path)
    {
        using var file = File.OpenRead(path);
        using var zip = new GZipStream(file, CompressionMode.Decompress);
        return JsonSerializer.Deserialize<ElevatedRestartState>(zip)
            ?? throw new InvalidDataException("The restart state is empty.");
    }

    private static string EventName(string path) => @"Local\GalreLor.ElevatedRestart." + Path.GetFileName(path).Split('.')[0];

    /// <summary>
    /// The running client's side of one hand-over.
    /// </summary>
    internal sealed class Lease : IDisposable
    {
        private readonly EventWaitHandle committed;
        private readonly string path;

        internal Lease(EventWaitHandle committed, string path)
        {
            this.committed = committed;
            this.path = path;
        }

        /// <summary>
        /// Lets the new copy go on; called when this client closes.
        /// </summary>
        public void Commit()
        {
            if (!File.Exists(path))
            {
                throw new InvalidOperationException("The elevated client is no longer waiting for the session.");
            }
            committed.Set();
        }

        public void Dispose()
        {
            committed.Dispose();
        }
    }
}
