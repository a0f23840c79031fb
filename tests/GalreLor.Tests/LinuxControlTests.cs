using System.Diagnostics;
using Avalonia.Input;
using GalreLor.Core.Connection;
using GalreLor.Linux.Platform;
using GalreLor.Stubs;
using QuavoVex;
using Xunit;

namespace GalreLor.Tests;

/// <summary>
/// The Linux client's remote input with a stand-in xdotool that writes down its arguments, and its
/// audio on a PipeWire of its own with a null sink and source in place of sound hardware.
/// </summary>
public sealed class LinuxControlTests : RelayStandInTest
{
    private const string RoomId = "321321321";
    private readonly DirectoryInfo _tools = Directory.CreateTempSubdirectory("galrelor-tools-");

    private string WriteTool(string name, string script)
    {
        var path = Path.Combine(_tools.FullName, name);
        File.WriteAllText(path, "#!/bin/sh\n" + script + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public async Task A_controllers_key_becomes_the_xdotool_call_for_the_mapped_key_and_is_released_once()
    {
        var log = Path.Combine(_tools.FullName, "xdotool.log");
        using var input = new XdotoolRemoteInputService(WriteTool("xdotool", $"echo \"$*\" >> '{log}'"));
        // The controller turns its key into the Windows code, as the WPF client sends it.
        var shift = WindowsVirtualKeys.FromKey(Key.LeftShift);
        var a = WindowsVirtualKeys.FromKey(Key.A);

        await input.InjectAsync(new RalbeZo { Action = "RC_KEYDOWN", KeyCode = shift }, 1024, 768);
        await input.InjectAsync(new RalbeZo { Action = "RC_KEYDOWN", KeyCode = a }, 1024, 768);
        await input.InjectAsync(new RalbeZo { Action = "RC_KEYUP", KeyCode = a }, 1024, 768);
        // A release of a key this side never pressed is not injected.
        await input.InjectAsync(new RalbeZo { Action = "RC_KEYUP", KeyCode = 0x42 }, 1024, 768);
        await input.InjectAsync(new RalbeZo { Action = "RC_MOUSEDOWN", MouseButton = "Left", CursorX = 0.5, CursorY = 1 }, 1024, 768);
        // Focus lost: whatever is still held goes up.
        await input.ReleaseAllAsync();

        Assert.Equal(["keydown Shift_L", "keydown a", "keyup a", "mousemove 512 767 mousedown 1", "keyup Shift_L mouseup 1"], await File.ReadAllLinesAsync(log));
    }

    /// <summary>
    /// Two clients on a private PipeWire whose null source plays a 440 Hz tone (README, "Sound on a
    /// machine without a sound card"). Ben listens with his microphone muted: what reaches his
    /// null sink can only be Ana's microphone, played by his client.
    /// </summary>
    [Fact]
    public async Task Microphone_pcm_of_one_client_reaches_the_other_clients_playback()
    {
        await using var pipeWire = await PrivatePipeWire.StartAsync();
        var (ana, anaAudio) = await JoinAsync("Ana");
        var (_, benAudio) = await JoinAsync("Ben");
        var anaHeard = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        benAudio.RoomAudioLevelMeasured += (speaker, rms) =>
        {
            if (speaker == ana.ClientId && rms > 1000)
                anaHeard.TrySetResult();
        };
        benAudio.SetMuted(true);
        await benAudio.SetStreamingEnabledAsync(true);
        await anaAudio.SetStreamingEnabledAsync(true);

        await anaHeard.Task.WaitAsync(TimeSpan.FromSeconds(15));
        Assert.True(await pipeWire.SinkLevelAsync() > 1000);
    }

    private async Task<(AlreDexConnection Connection, PipeWireAudioService Audio)> JoinAsync(string name)
    {
        var connection = new AlreDexConnection();
        Disposables.Add(connection);
        var ready = await connection.ConnectAsync("127.0.0.1", Server.MainPort, new RalbeZo { RoomId = RoomId, DisplayName = name });
        connection.StartReceiving();
        var audio = new PipeWireAudioService();
        Disposables.Add(audio);
        await audio.ConnectAsync("127.0.0.1", Server.AudioPort, RoomId, connection.ClientId, name, "", "", ready.AudioSessionToken);
        return (connection, audio);
    }

    /// <summary>
    /// dbus, pipewire and wireplumber in a private runtime folder, with the null sink "test-sink"
    /// and the null source "test-source", which plays a 440 Hz tone. The folder is this process's
    /// XDG_RUNTIME_DIR until disposal, so the clients' pw-record and pw-play use this PipeWire.
    /// </summary>
    private sealed class PrivatePipeWire : IAsyncDisposable
    {
        private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("galrelor-pipewire-");
        private readonly List<Process> _processes = [];
        private readonly (string Name, string? Value)[] _saved =
            [("XDG_RUNTIME_DIR", Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR")),
             ("DBUS_SESSION_BUS_ADDRESS", Environment.GetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS"))];

        public static async Task<PrivatePipeWire> StartAsync()
        {
            var pipeWire = new PrivatePipeWire();
            var folder = pipeWire._folder.FullName;
            File.SetUnixFileMode(folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", folder);
            Environment.SetEnvironmentVariable("DBUS_SESSION_BUS_ADDRESS", $"unix:path={folder}/bus");
            pipeWire.Start("dbus-daemon", "--session", $"--address=unix:path={folder}/bus", "--nofork");
            await WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(folder, "bus"))));
            pipeWire.Start("pipewire");
            await WaitUntilAsync(() => Task.FromResult(File.Exists(Path.Combine(folder, "pipewire-0"))));
            pipeWire.Start("wireplumber");
            foreach (var (name, mediaClass) in new[] { ("test-sink", "Audio/Sink"), ("test-source", "Audio/Source/Virtual") })
            {
                var node = $"{{ factory.name=support.null-audio-sink node.name={name} media.class={mediaClass} object.linger=true audio.position=[MONO] }}";
                await WaitUntilAsync(async () => await RunAsync("pw-cli", "create-node", "adapter", node) == 0);
            }
            await WaitUntilAsync(async () => (await PipeWireAudioDeviceService.DiscoverAsync()).Inputs.Any(input => input.Name == "test-source"));

            // The tone goes into the source's own input; its stream is not linked anywhere else.
            var tone = pipeWire.Start("pw-play", "--rate", "16000", "--channels", "1", "--format", "s16",
                "-P", "{ node.name=galrelor-tone node.autoconnect=false }", "-");
            var samples = Enumerable.Range(0, 1600).SelectMany(index => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * index / 16000)))).ToArray();
            _ = Task.Run(async () =>
            {
                try
                {
                    while (true)
                        await tone.StandardInput.BaseStream.WriteAsync(samples);
                }
                catch (IOException)
                {
                }
            });
            await WaitUntilAsync(async () => await RunAsync("pw-link", "galrelor-tone:output_MONO", "test-source:input_MONO") == 0);
            return pipeWire;
        }

        /// <summary>The RMS of about a second of what the null sink plays.</summary>
        public async Task<int> SinkLevelAsync()
        {
            var record = Start("pw-record", "--rate", "16000", "--channels", "1", "--format", "s16",
                "-P", "{ stream.capture.sink=true }", "--target", "test-sink", "-");
            var pcm = new byte[32000];
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await record.StandardOutput.BaseStream.ReadExactlyAsync(pcm, timeout.Token);
            return GalreLor.Core.Media.AudioLevelMeter.RootMeanSquare(pcm.AsSpan(16000));
        }

        private Process Start(string tool, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            var process = Process.Start(startInfo)!;
            process.ErrorDataReceived += (_, _) => { };
            process.BeginErrorReadLine();
            _processes.Add(process);
            return process;
        }

        private static async Task<int> RunAsync(string tool, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo)!;
            await Task.WhenAll(process.StandardOutput.ReadToEndAsync(), process.StandardError.ReadToEndAsync(), process.WaitForExitAsync());
            return process.ExitCode;
        }

        private static async Task WaitUntilAsync(Func<Task<bool>> condition)
        {
            for (var attempt = 0; !await condition(); attempt++)
            {
                Assert.True(attempt < 100, "PipeWire did not come up");
                await Task.Delay(100);
            }
        }

        public ValueTask DisposeAsync()
        {
            foreach (var process in Enumerable.Reverse(_processes))
            {
                if (!process.HasExited)
                    process.Kill(entireProcessTree: true);
                process.WaitForExit();
                process.Dispose();
            }
            foreach (var (name, value) in _saved)
                Environment.SetEnvironmentVariable(name, value);
            _folder.Delete(recursive: true);
            return ValueTask.CompletedTask;
        }
    }
}
