using System.Security.Cryptography;
using GalreLor.Core.Connection;
using GalreLor.Core.FileTransfers;
using GalreLor.Stubs;
using QuavoVex;
using Xunit;

namespace GalreLor.Tests;

/// <summary>Files between two members of a room on the relay stand-in, over plain TCP.</summary>
public sealed class FileTransferServiceTests : RelayStandInTest
{
    private const string RoomId = "555666777";

    [Fact]
    public async Task A_sent_file_is_saved_whole_in_the_receivers_download_folder()
    {
        var (ana, _) = await JoinAsync("Ana");
        var (ben, benDownloads) = await JoinAsync("Ben");
        // Continuations run asynchronously, so setting a result inside a service event never runs
        // the test on the thread raising that event.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sent = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        ben.FileReceived += path => received.TrySetResult(path);
        ana.FileSent += name => sent.TrySetResult(name);
        // Three chunks and a bit, so chunking, the end packet's checksum and progress all take part.
        var content = RandomNumberGenerator.GetBytes((3 * FileTransferProtocol.ChunkSize) + 1234);
        var path = Path.Combine(Directory.CreateTempSubdirectory("galrelor-send-").FullName, "report.bin");
        await File.WriteAllBytesAsync(path, content);

        await ana.SendFilesAsync([path]);

        Assert.Equal("report.bin", await sent.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var saved = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(Path.Combine(benDownloads, "report.bin"), saved);
        Assert.Equal(content, await File.ReadAllBytesAsync(saved));
    }

    [Fact]
    public async Task A_transfer_the_receiver_cancels_stops_the_sender_and_leaves_no_file()
    {
        var (ana, _) = await JoinAsync("Ana");
        var (ben, benDownloads) = await JoinAsync("Ben");
        var anaNotices = new List<string>();
        ana.Notice += (message, _) => anaNotices.Add(message);
        var benIdle = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling on the first progress report stops the transfer while most of the file is
        // still unsent.
        ben.ProgressChanged += (_, _) => ben.Cancel();
        ben.StateChanged += busy =>
        {
            if (!busy)
                benIdle.TrySetResult();
        };
        var path = Path.Combine(Directory.CreateTempSubdirectory("galrelor-send-").FullName, "large.bin");
        // 64 MiB of zeros spans many chunks, so the receiver's cancel arrives while the sender is
        // still sending.
        await File.WriteAllBytesAsync(path, new byte[64 * 1024 * 1024]);

        // The send must finish by itself once cancelled, within the timeout, and not hang.
        await ana.SendFilesAsync([path]).WaitAsync(TimeSpan.FromSeconds(30));

        await benIdle.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Contains("The transfer of large.bin was cancelled by the receiver.", anaNotices);
        // The download folder may never have been created; either way it must hold no file.
        Assert.False(Directory.Exists(benDownloads) && Directory.EnumerateFiles(benDownloads).Any());
        File.Delete(path);
    }

    [Fact]
    public async Task A_file_whose_checksum_does_not_match_is_dropped_and_its_sender_told()
    {
        // A bare connection stands in for the sender, so the test can hand-build packets with a
        // wrong checksum.
        var sender = new AlreDexConnection();
        Disposables.Add(sender);
        await sender.ConnectAsync("127.0.0.1", Server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = "Ana" });
        var cancels = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The first file-transfer packet back to the raw sender is expected to be the receiver's
        // cancel.
        sender.FileTransferPacketReceived += packet => cancels.TrySetResult(packet);
        // Receiving starts only after the handler is attached, so no packet arrives unhandled.
        sender.StartReceiving();
        var (ben, benDownloads) = await JoinAsync("Ben");
        var notice = new TaskCompletionSource<(string, bool)>(TaskCreationOptions.RunContinuationsAsynchronously);
        ben.Notice += (message, isError) =>
        {
            if (isError)
                notice.TrySetResult((message, isError));
        };

        // The declared size of 5 matches the one chunk, so only the checksum disagrees: it is the
        // hash of "hallo", the content is "hello".
        await sender.SendPacketAsync(FileTransferProtocol.CreateStart(42, "Ana", "notes.txt", 5));
        await sender.SendPacketAsync(FileTransferProtocol.CreateChunk(42, "hello"u8));
        await sender.SendPacketAsync(FileTransferProtocol.CreateEnd(42, SHA256.HashData("hallo"u8)));

        Assert.Equal(FileTransferProtocol.CreateCancel(42), await cancels.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        var (message, _) = await notice.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("Receiving notes.txt from Ana stopped: the file arrived damaged (checksum mismatch).", message);
        Assert.False(Directory.Exists(benDownloads) && Directory.EnumerateFiles(benDownloads).Any());
    }

    private async Task<(FileTransferService Files, string Downloads)> JoinAsync(string name)
    {
        var connection = new AlreDexConnection();
        Disposables.Add(connection);
        var reply = await connection.ConnectAsync("127.0.0.1", Server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = name });
        // READY is the reply that means the member has joined the room.
        Assert.Equal("READY", reply.Action);
        var downloads = Path.Combine(Path.GetTempPath(), "galrelor-downloads-" + Guid.NewGuid().ToString("N"));
        var files = new FileTransferService(connection, () => name, downloads);
        Disposables.Add(files);
        // Receiving starts only once the service exists, so packets that arrive at once find it in
        // place.
        connection.StartReceiving();
        return (files, downloads);
    }
}
