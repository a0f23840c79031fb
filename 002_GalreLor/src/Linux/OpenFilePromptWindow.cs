/*
 * Defines a fixed-size window that asks whether to open a named file and adds a short caution to
 * the text. No closes it with false and Yes with true, so a caller using ShowDialog<bool> receives
 * that answer, and closing from the title bar yields false. A two-row grid gives the wrapping
 * message all the spare height and pins the buttons to the bottom row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace GalreLor.Linux;

internal sealed class OpenFilePromptWindow : Window
{
    public OpenFilePromptWindow(string fileName)
    {
        Title = "Open file";
        Width = 480;
        Height = 230;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#10151d");
        var message = new TextBlock
        {
            Text = "Open file \"" + fileName + "\"?\n\nOnly open files from people you trust.",
            Foreground = Brush.Parse("#e7eef8"),
            FontSize = 16,
            TextWrapping = TextWrapping.Wrap
        };
        var no = CreateButton("No", "#334155");
        no.Click += (_, _) => Close(false);
        var yes = CreateButton("Yes", "#2d77ff");
        yes.Click += (_, _) => Close(true);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children =
            {
                no,
                yes
            }
        };

        // The "*" row takes the remaining height for the message, and the "Auto" row fits the
        // buttons. The message stays in row 0 by default, so only the buttons need Grid.SetRow.
        var root = new Grid
        {
            Margin = new Thickness(24),
            RowDefinitions = new RowDefinitions("*,Auto")
        };
        root.Children.Add(message);
        Grid.SetRow(buttons, 1);
        root.Children.Add(buttons);
        Content = root;
    }

    /// <summary>
    /// Builds both buttons with one shared style; only the label and the fill differ.
    /// </summary>
    private static Button CreateButton(string text, string background)
    {
        return new Button
        {
            Content = text,
            Background = Brush.Parse(background),
            Foreground = Brushes.White,
            Padding = new Thickness(15, 9),
            MinWidth = 90
        };
    }
}
