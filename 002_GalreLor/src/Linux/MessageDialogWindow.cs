/*
 * Builds small message windows in three shapes and shows them as dialogs over an owner window: a
 * single OK notice, a two-button confirm and a three-button choice. Static helpers construct the
 * right shape and call ShowDialog on it. Each button closes the window with a value that becomes
 * the awaited task's result: nothing for the notice, a bool for the confirm and a ThreeWayChoice
 * for the three-way form. The licence helper reuses the confirm shape and, when the first button
 * is picked, hands a URL to the desktop shell.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalreLor.Linux;

internal sealed class MessageDialogWindow : Window
{
    /// <summary>
    /// OK-only notice. Its button closes without a result, so the task from ShowAsync simply
    /// completes when the window goes away. The width is fixed, while SizeToContent.Height lets
    /// long wrapped messages grow the window downward.
    /// </summary>
    public MessageDialogWindow(string title, string message)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#10151d");
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#f1f5f9") };
        var button = new Button { Content = "OK", Background = Brush.Parse("#2d77ff"), Foreground = Brushes.White, Padding = new Thickness(15, 9), MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Right };
        button.Click += (_, _) => Close();
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 20, Children = { text, button } };
    }

    /// <summary>
    /// Two-button form: cancel closes with false and confirm with true. Cancel is added first, so
    /// confirm sits rightmost in the right-aligned row. Closing from the title bar passes no
    /// result, which ShowDialog&lt;bool&gt; returns as false, the same as cancel.
    /// </summary>
    private MessageDialogWindow(string title, string message, string confirmText, string cancelText)
    {
        Title = title;
        Width = 420;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#10151d");
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#f1f5f9") };
        var cancel = new Button { Content = cancelText, Background = Brush.Parse("#334155"), Foreground = Brushes.White, Padding = new Thickness(15, 9), MinWidth = 90 };
        cancel.Click += (_, _) => Close(false);
        var confirm = new Button { Content = confirmText, Background = Brush.Parse("#2d77ff"), Foreground = Brushes.White, Padding = new Thickness(15, 9), MinWidth = 90 };
        confirm.Click += (_, _) => Close(true);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, confirm } };
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 20, Children = { text, buttons } };
    }

    /// <summary>
    /// Three-button form, 40 wider than the other shapes to make room for a third button.
    /// </summary>
    private MessageDialogWindow(string title, string message, string primaryText, string secondaryText, string cancelText)
    {
        Title = title;
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#10151d");
        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, Foreground = Brush.Parse("#f1f5f9") };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right };
        // The tuple order sets the button order from left to right: Cancel, then Secondary, then
        // Primary rightmost with the accent fill. Each lambda captures its own iteration's choice,
        // so every button closes with its own value.
        foreach (var (label, choice, fill) in new[] { (cancelText, ThreeWayChoice.Cancel, "#334155"), (secondaryText, ThreeWayChoice.Secondary, "#334155"), (primaryText, ThreeWayChoice.Primary, "#2d77ff") })
        {
            var button = new Button { Content = label, Background = Brush.Parse(fill), Foreground = Brushes.White, Padding = new Thickness(15, 9), MinWidth = 90 };
            button.Click += (_, _) => Close(choice);
            buttons.Children.Add(button);
        }
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 20, Children = { text, buttons } };
    }

    public static Task ShowAsync(Window owner, string title, string message)
        => new MessageDialogWindow(title, message).ShowDialog(owner);

    /// <summary>
    /// Five strings select the three-button constructor; the awaited type must match the
    /// ThreeWayChoice values those buttons pass to Close.
    /// </summary>
    public static Task<ThreeWayChoice> ShowThreeWayAsync(Window owner, string title, string message, string primaryText, string secondaryText, string cancelText = "Cancel")
        => new MessageDialogWindow(title, message, primaryText, secondaryText, cancelText).ShowDialog<ThreeWayChoice>(owner);

    /// <summary>
    /// Four strings select the private two-button constructor.
    /// </summary>
    public static Task<bool> ShowConfirmAsync(Window owner, string title, string message, string confirmText = "Yes", string cancelText = "No")
        => new MessageDialogWindow(title, message, confirmText, cancelText).ShowDialog<bool>(owner);

    public static async Task ShowLicenceRequiredAsync(Window owner, string featureLine, string licenceUrl, string? demoSummary = null)
    {
        // Example: featureLine "X" with demoSummary "Y" gives "X\n\nY\nA licence removes every
        // limit.". A null, empty or whitespace summary leaves just featureLine.
        var message = string.IsNullOrWhiteSpace(demoSummary)
            ? featureLine
            : featureLine + "\n\n" + demoSummary + "\nA licence removes every limit.";
        // Uses the two-button form, so true means "Get a licence". False means either Close or a
        // window closed from the title bar.
        var choice = await new MessageDialogWindow(
            "Available with a licence", message, "Get a licence", "Close").ShowDialog<bool>(owner);
        // When the dialog is declined or no URL was given, the method returns without doing
        // anything.
        if (!choice || string.IsNullOrWhiteSpace(licenceUrl))
            return;
        try
        {
            // UseShellExecute = true passes the URL to the desktop's default handler instead of
            // starting it as an executable.
            Process.Start(new ProcessStartInfo(licenceUrl) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A launch failure is only written to the console, so the caller's task still
            // completes normally.
            Console.WriteLine("The licence page could not be opened: " + ex.Message);
        }
    }
}
