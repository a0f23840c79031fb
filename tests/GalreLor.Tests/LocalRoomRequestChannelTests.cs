using System.IO.Pipes;
using System.Text;
using GalreLor.Core.LocalControl;
using Xunit;

namespace GalreLor.Tests;

public class LocalRoomRequestChannelTests
{
    private static async Task<(string Request, LocalRoomResponse? Response, Exception? Error)> ExchangeAsync(string reply)
    {
        var name = "galrelor-test-" + Guid.NewGuid().ToString("N");
        // One server instance, opened asynchronous so that WaitForConnectionAsync does not block a
        // thread.
        using var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var serving = Task.Run(async () =>
        {
            await server.WaitForConnectionAsync();
            var line = new List<byte>();
            // Reads single bytes up to the newline or the end of the stream. The request line is
            // kept without its terminator.
            for (var next = server.ReadByte(); next is not (-1 or '\n'); next = server.ReadByte()) line.Add((byte)next);
            // The reply ends with a newline, because the client reads one line back.
            await server.WriteAsync(Encoding.UTF8.GetBytes(reply + "\n"));
            await server.FlushAsync();
            return Encoding.UTF8.GetString(line.ToArray());
        });
        LocalRoomResponse? response = null;
        Exception? error = null;
        try
        {
            response = await LocalRoomRequestChannel.SendAsync(name, new LocalRoomRequest("room1", "1234", "localhost", 8888), TimeSpan.FromSeconds(5), CancellationToken.None);
        }
        catch (Exception exception)
        {
            error = exception;
        }
        // The server task is awaited even when SendAsync threw, so the request it read is returned
        // as well.
        return (await serving, response, error);
    }

    [Fact]
    public async Task A_request_goes_out_as_one_json_line_and_the_answer_is_read_back()
    {
        var (request, response, _) = await ExchangeAsync("{\"Status\":\"OtherServer\",\"IsRoomOwner\":true,\"ServerHost\":\"other\",\"MainPort\":9000}");

        Assert.Contains("\"RoomId\":\"room1\"", request);
        Assert.Contains("\"MainPort\":8888", request);
        Assert.Equal(new LocalRoomResponse(LocalRoomRequestStatus.OtherServer, true, ServerHost: "other", MainPort: 9000), response);
    }

    [Fact]
    public async Task A_null_answer_is_refused()
    {
        var (_, _, error) = await ExchangeAsync("null");
        // A JSON null reply deserializes to nothing and is refused with InvalidDataException.
        Assert.IsType<InvalidDataException>(error);
    }
}
