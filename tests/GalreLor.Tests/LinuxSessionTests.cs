using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using GalreLor.Core.Configuration;
using GalreLor.Core.Connection;
using GalreLor.Linux;
using GalreLor.Stubs;
using Xunit;

namespace GalreLor.Tests;

/// <summary>The Linux main window's session jobs, driven through its controls against the relay stand-in.</summary>
[Collection("Relay")]
public sealed class LinuxSessionTests
{
    private const string RoomId = "123456789";

    public LinuxSessionTests() => AlreDexConnection.InsecureConnectionMode = true;

    [AvaloniaFact]
    public async Task Two_windows_join_one_room_and_a_chat_typed_in_one_appears_in_the_other()
    {
        await using var server = StartServer();
        var ana = await JoinAsync(server, "Ana", "");
        var ben = await JoinAsync(server, "Ben", "");
        await WaitUntilAsync(() => HasText(ana, "Ben") && HasText(ben, "Ana"));
        // The room id is shown in groups of three digits.
        Assert.True(HasText(ana, "Room 123 456 789 · 2 in the room"));

        var chat = ana.GetVisualDescendants().OfType<TextBox>().Single(box => box.Watermark == "Write a message");
        chat.Focus();
        ana.KeyTextInput("hello");
        ana.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        await WaitUntilAsync(() => HasText(ben, "Ana: hello"));
        Assert.True(HasText(ana, "Ana (me): hello"));
        // Sending clears the chat box.
        Assert.Equal("", chat.Text);

        // "Copy chat" in the chat menu puts the chat on the desktop clipboard, where other programs read it.
        var menu = (Flyout)ben.GetVisualDescendants().OfType<Button>().Single(button => ToolTip.GetTip(button) as string == "More").Flyout!;
        Click(((StackPanel)menu.Content!).Children.OfType<Button>().Single(button => button.GetLogicalDescendants().OfType<TextBlock>().Any(block => block.Text == "Copy chat")));
        await WaitUntilAsync(() => HasText(ben, "Chat copied to the clipboard."));
        // xclip reads the desktop clipboard, so this needs a running X display.
        using var xclip = Process.Start(new ProcessStartInfo("xclip", ["-o", "-selection", "clipboard"]) { RedirectStandardOutput = true })!;
        // Each copied line carries an hh:mm:ss time before the name.
        Assert.Matches(@"\n\d\d:\d\d:\d\d Ana: hello\n", await xclip.StandardOutput.ReadToEndAsync());
        await DisposeAsync(ana, ben);
    }

    [AvaloniaFact]
    public async Task A_wrong_pin_shows_its_refusal_and_leaves_the_window_outside()
    {
        await using var server = StartServer();
        var ana = await JoinAsync(server, "Ana", "1234");
        await WaitUntilAsync(() => HasText(ana, "Room 123 456 789 · 1 in the room"));

        var ben = await JoinAsync(server, "Ben", "9999");
        // The refusal comes as a dialog owned by Ben's window.
        await WaitUntilAsync(() => ben.OwnedWindows.Count == 1);
        Assert.Equal("Room PIN", ben.OwnedWindows[0].Title);
        Assert.True(HasText(ben.OwnedWindows[0], "The PIN for this room is not correct."));
        Assert.True(HasText(ben, "Not connected"));
        Assert.True(HasText(ana, "No other participants in the room."));
        await DisposeAsync(ana, ben);
    }

    [AvaloniaFact]
    public async Task A_kick_by_the_owner_removes_the_other()
    {
        await using var server = StartServer();
        var ana = await JoinAsync(server, "Ana", "");
        var ben = await JoinAsync(server, "Ben", "");
        await WaitUntilAsync(() => HasText(ana, "Ben") && HasText(ben, "Ana"));
        // Only the owner's rows carry the kick button.
        Assert.Empty(KickButtons(ben));

        // Ana joined first, and her window holds the only kick button.
        Click(KickButtons(ana).Single());
        await WaitUntilAsync(() => ana.OwnedWindows.Count == 1);
        // The kick waits for Yes in a confirmation dialog.
        Click(ana.OwnedWindows[0].GetVisualDescendants().OfType<Button>().Single(button => Equals(button.Content, "Yes")));

        await WaitUntilAsync(() => ben.OwnedWindows.Count == 1 && HasText(ana, "No other participants in the room."));
        Assert.Equal("Removed from room", ben.OwnedWindows[0].Title);
        Assert.True(HasText(ben, "Not connected"));
        Assert.True(HasText(ana, "Room 123 456 789 · 1 in the room"));
        await DisposeAsync(ana, ben);
    }

    /// <summary>Only one participant controls the shared screen: handing it on takes it from the previous one.</summary>
    [AvaloniaFact]
    public async Task Handing_control_to_another_participant_takes_it_from_the_previous_one()
    {
        await using var server = StartServer();
        var ana = await JoinAsync(server, "Ana", "");
        var ben = await JoinAsync(server, "Ben", "");
        var cy = await JoinAsync(server, "Cy", "");
        await WaitUntilAsync(() => HasText(ana, "Room 123 456 789 · 3 in the room"));
        Click(ButtonWithText(ana, "Share screen"));
        await WaitUntilAsync(() => HasText(ana, "Stop sharing") && Logged(ben, "Ana started sharing the screen.") && Logged(cy, "Ana started sharing the screen."));

        Click(ControlButton(ana, "Ben"));
        await WaitUntilAsync(() => Logged(ben, "Ana gave you control of the shared screen. Click into it to use it."));
        // Control goes straight from Ben to Cy, without Ana taking it back first. Ben must still
        // be told that it was taken.
        Click(ControlButton(ana, "Cy"));

        await WaitUntilAsync(() => Logged(ben, "Ana took back the control of the shared screen.") && Logged(cy, "Ana gave you control of the shared screen. Click into it to use it."));
        await DisposeAsync(ana, ben, cy);
    }

    /// <summary>
    /// Text another program put on the controller's clipboard, pasted with Ctrl+V on the shared
    /// screen, goes onto the sharer's clipboard and is pasted there with the sharer's own Ctrl+V
    /// (a stand-in xdotool that writes down its arguments and the clipboard). The controller's
    /// clipboard serves its text once only, so the text the sharer's Ctrl+V finds was put there by
    /// the sharer.
    /// </summary>
    [AvaloniaFact]
    public async Task Text_another_program_put_on_the_controllers_clipboard_is_pasted_on_the_shared_screen()
    {
        var tools = Directory.CreateTempSubdirectory("galrelor-tools-").FullName;
        var log = Path.Combine(tools, "xdotool.log");
        File.WriteAllText(Path.Combine(tools, "xdotool"), $"#!/bin/sh\necho \"$* $(xclip -o -selection clipboard)\" >> '{log}'\n");
        File.SetUnixFileMode(Path.Combine(tools, "xdotool"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        await using var server = StartServer();
        Environment.SetEnvironmentVariable("PATH", tools + ":" + path);
        var ana = await JoinAsync(server, "Ana", "");
        Environment.SetEnvironmentVariable("PATH", path);
        var ben = await JoinAsync(server, "Ben", "");
        await WaitUntilAsync(() => HasText(ana, "Room 123 456 789 · 2 in the room"));
        Click(ButtonWithText(ana, "Share screen"));
        await WaitUntilAsync(() => HasText(ana, "Stop sharing") && Logged(ben, "Ana started sharing the screen."));
        Click(ControlButton(ana, "Ben"));
        await WaitUntilAsync(() => Logged(ben, "Ana gave you control of the shared screen. Click into it to use it."));
        using (var xclip = Process.Start(new ProcessStartInfo("xclip", ["-i", "-loops", "1", "-selection", "clipboard"]) { RedirectStandardInput = true })!)
        {
            await xclip.StandardInput.WriteAsync("pasted-from-ben-777");
            // Closing stdin ends the text, so xclip takes exactly this string as the clipboard
            // content.
            xclip.StandardInput.Close();
            await xclip.WaitForExitAsync();
        }

        // Ctrl+V goes to the shared screen view, which is the window's one focusable Border.
        ben.GetVisualDescendants().OfType<Border>().Single(border => border.Focusable).Focus();
        ben.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);

        // Waiting for the newline keeps a half-written line from being read.
        await WaitUntilAsync(() => File.Exists(log) && File.ReadAllText(log).EndsWith('\n'));
        Assert.Equal(["key ctrl+v pasted-from-ben-777"], await File.ReadAllLinesAsync(log));
        await DisposeAsync(ana, ben);
    }

    /// <summary>The hand-over button in the participant row of <paramref name="name"/>.</summary>
    private static Button ControlButton(Window window, string name) =>
        window.GetVisualDescendants().OfType<Grid>().Where(row => row.Children.OfType<TextBlock>().Any(text => text.Text == name))
            .SelectMany(row => row.Children.OfType<Button>()).Single(button => ToolTip.GetTip(button) is string tip && tip.Contains("control"));

    /// <summary>
    /// A log entry ends in a space followed by the message. Whatever comes before that is ignored.
    /// </summary>
    private static bool Logged(MainWindow window, string message) => window.LogEntries.Any(entry => entry.EndsWith(" " + message, StringComparison.Ordinal));

    private static RelayServer StartServer()
    {
        // Port 0 lets the system choose free ports. The chosen ports are read back from MainPort
        // and AudioPort.
        var server = new RelayServer(0, 0, null);
        server.Start();
        return server;
    }

    /// <summary>A window with its own settings folder (server, name, room) that presses Join with the PIN.</summary>
    private static async Task<MainWindow> JoinAsync(RelayServer server, string name, string pin)
    {
        // XDG_CONFIG_HOME is process-wide. Each window therefore gets a fresh folder, set just
        // before its settings are saved and the window is made. The next join points it at a new
        // folder.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("galrelor-config-").FullName);
        await new SettingsStore().SaveAsync(new ClientSettings
        {
            ServerHost = "127.0.0.1",
            MainPort = server.MainPort,
            AudioPort = server.AudioPort,
            DisplayName = name,
            RoomId = RoomId
        });
        var window = new MainWindow();
        window.Show();
        // The PIN box must be filled before Join is clicked.
        window.GetVisualDescendants().OfType<TextBox>().Single(box => box.Watermark == "PIN").Text = pin;
        Click(ButtonWithText(window, "Join"));
        return window;
    }

    private static Button ButtonWithText(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().Single(button => button.GetVisualDescendants().OfType<TextBlock>().Any(block => block.Text == text));

    private static IEnumerable<Button> KickButtons(Window window) =>
        window.GetVisualDescendants().OfType<Button>().Where(button => ToolTip.GetTip(button) as string == "Remove this participant from the room for about 1 hour.");

    /// <summary>
    /// Raises Click directly, without pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Only effectively visible text counts, so hidden panels do not match.
    /// </summary>
    private static bool HasText(Window window, string text) =>
        window.GetVisualDescendants().OfType<TextBlock>().Any(block => block.IsEffectivelyVisible && block.Text == text);

    private static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about 10 seconds. The last line checks the condition
        // again, so a timeout fails the test.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static async Task DisposeAsync(params MainWindow[] windows)
    {
        // Each window is disposed and awaited in turn.
        foreach (var window in windows)
            await window.DisposeAsync();
    }
}
