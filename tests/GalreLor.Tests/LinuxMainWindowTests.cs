using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using GalreLor.Core.Configuration;
using GalreLor.Linux;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(GalreLor.Tests.LinuxTestApplication))]

namespace GalreLor.Tests;

/// <summary>Runs the Linux client's own App on Avalonia's headless platform.</summary>
public static class LinuxTestApplication
{
    /// <summary>
    /// Headless drawing is off, so Skia really renders the window.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

public class LinuxMainWindowTests
{
    [AvaloniaFact]
    public void Opened_main_window_shows_its_connection_panel()
    {
        // Pointing the config home at a fresh folder makes the window start from default settings
        // and keeps the user's own settings untouched.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("galrelor-config-").FullName);
        var window = new MainWindow();
        window.Show();

        var room = window.GetVisualDescendants().OfType<AutoCompleteBox>().Single();
        Assert.True(room.IsEffectivelyVisible && room.IsEffectivelyEnabled);
        var texts = window.GetVisualDescendants().OfType<TextBlock>().Where(text => text.IsEffectivelyVisible).Select(text => text.Text).ToList();
        Assert.Contains("Join", texts);
        Assert.Contains("Not connected", texts);
        Assert.Contains("No other participants in the room.", texts);
        var share = window.GetVisualDescendants().OfType<Button>().Single(button => button.GetVisualDescendants().OfType<TextBlock>().Any(text => text.Text == "Share screen"));
        // Sharing the screen stays disabled while not connected.
        Assert.False(share.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Closing_saves_the_window_geometry_and_room()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("galrelor-config-").FullName);
        var window = new MainWindow();
        window.Show();
        window.Width = 1000;
        window.GetVisualDescendants().OfType<AutoCompleteBox>().Single().Text = "Room42";
        var closed = new TaskCompletionSource();
        // Closed is raised once, so SetResult cannot throw here.
        window.Closed += (_, _) => closed.SetResult();

        window.Close();
        await closed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        // A new store reads from the XDG_CONFIG_HOME set above, which proves the window wrote its
        // settings on close.
        var settings = await new SettingsStore().LoadAsync();
        Assert.Equal(1000, settings.WindowWidth);
        Assert.Equal("Room42", settings.RoomId);
    }
}
