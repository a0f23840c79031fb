using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalreLor.Core.Configuration;
using GalreLor.Linux.Platform;
using QuavoVex;

namespace GalreLor.Linux;

/// <summary>
/// The settings the client reads: server host and ports, display name, spoken language and the
/// microphone, speaker and camera. Save writes them into the given settings and closes with true;
/// the caller stores them. In a room only the language and the devices can be changed.
/// </summary>
internal sealed class SettingsWindow : Window
{
    private const string DefaultDevice = "System default";
    private readonly ClientSettings _settings;
    private readonly TextBox _hostTextBox = new();
    private readonly TextBox _mainPortTextBox = new();
    private readonly TextBox _audioPortTextBox = new();
    private readonly TextBox _displayNameTextBox = new();
    private readonly ComboBox _languageComboBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _microphoneComboBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _speakerComboBox = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    /// <summary>Free text: a /dev/video* device is offered, any other camera name the capture accepts can be typed.</summary>
    private readonly AutoCompleteBox _cameraTextBox = new() { MinimumPrefixLength = 0, Watermark = DefaultDevice };
    private readonly TextBlock _errorText = new() { Foreground = Brush.Parse("#ff7b72"), TextWrapping = TextWrapping.Wrap };

    public SettingsWindow(ClientSettings settings, bool inRoom)
    {
        _settings = settings;
        Title = "Settings";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brush.Parse("#10151d");

        _hostTextBox.Text = settings.ServerHost;
        _mainPortTextBox.Text = settings.MainPort.ToString();
        _audioPortTextBox.Text = settings.AudioPort.ToString();
        _displayNameTextBox.Text = settings.DisplayName;
        _displayNameTextBox.Watermark = Environment.MachineName;
        // These fields are shown but locked while in a room. Save still writes their current text
        // back.
        foreach (var control in new Control[] { _hostTextBox, _mainPortTextBox, _audioPortTextBox, _displayNameTextBox })
            control.IsEnabled = !inRoom;
        // Entry 0 is "Not set", so each language sits one place after its index in
        // SubtitleLanguages. Save subtracts 1 again.
        _languageComboBox.ItemsSource = new[] { "Not set" }.Concat(AlreDexProtocol.SubtitleLanguages.Select(language => language.NativeName)).ToList();
        // FindIndex gives -1 for a code that is not listed, or for an empty code. Adding 1 then
        // selects entry 0, "Not set". A match at index 2 selects entry 3, because of that leading
        // entry.
        _languageComboBox.SelectedIndex = AlreDexProtocol.SubtitleLanguages.ToList().FindIndex(language => language.Code == settings.SpokenLanguage) + 1;
        _cameraTextBox.Text = settings.CameraDeviceName;
        // Only /dev/video* names are offered, sorted. Without /dev the list is empty and the box
        // still takes free text.
        _cameraTextBox.ItemsSource = Directory.Exists("/dev") ? Directory.GetFiles("/dev", "video*").Order().ToList() : [];
        // Audio devices are only listed once the window is open. Until then both combo boxes have
        // no item and no selection.
        Opened += async (_, _) =>
        {
            // The discovery runs without a way to cancel it. Closing the window does not stop it.
            var devices = await PipeWireAudioDeviceService.DiscoverAsync(CancellationToken.None);
            FillDevices(_microphoneComboBox, devices.Inputs, settings.MicrophoneDeviceName);
            FillDevices(_speakerComboBox, devices.Outputs, settings.SpeakerDeviceName);
        };

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        var rows = new (string Label, Control Field)[]
        {
            ("Server", _hostTextBox), ("Main port", _mainPortTextBox), ("Audio port", _audioPortTextBox),
            ("Your name", _displayNameTextBox), ("Spoken language", _languageComboBox),
            ("Microphone", _microphoneComboBox), ("Speaker", _speakerComboBox), ("Camera", _cameraTextBox)
        };
        foreach (var (label, field) in rows)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var text = new TextBlock { Text = label, Foreground = Brush.Parse("#CBD5E1"), VerticalAlignment = VerticalAlignment.Center };
            // The row just added is the last one, so both the label and the field go to index
            // Count - 1.
            Grid.SetRow(text, grid.RowDefinitions.Count - 1);
            Grid.SetRow(field, grid.RowDefinitions.Count - 1);
            Grid.SetColumn(field, 1);
            grid.Children.Add(text);
            grid.Children.Add(field);
        }

        var cancel = new Button { Content = "Cancel", Background = Brush.Parse("#334155"), Foreground = Brushes.White, Padding = new Thickness(15, 9), MinWidth = 90 };
        cancel.Click += (_, _) => Close(false);
        var save = new Button { Content = "Save", Background = Brush.Parse("#2d77ff"), Foreground = Brushes.White, Padding = new Thickness(15, 9), MinWidth = 90 };
        save.Click += (_, _) => Save();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, save } };
        var hint = new TextBlock
        {
            Text = inRoom ? "Server and name can be changed outside a room. Changes apply from the next join." : "Changes apply from the next join.",
            Foreground = Brush.Parse("#94A3B8"),
            TextWrapping = TextWrapping.Wrap
        };
        Content = new StackPanel { Margin = new Thickness(24), Spacing = 16, Children = { grid, hint, _errorText, buttons } };
    }

    /// <summary>The system default first, then the devices; a saved device that is gone stays listed.</summary>
    private static void FillDevices(ComboBox comboBox, IReadOnlyList<PipeWireAudioDevice> devices, string savedName)
    {
        var names = new List<string> { DefaultDevice };
        names.AddRange(devices.Select(device => device.Name));
        // A saved device that is no longer present is appended to the list. This keeps the saved
        // choice selectable and shown, and it is not lost on Save.
        if (!string.IsNullOrWhiteSpace(savedName) && !names.Contains(savedName))
            names.Add(savedName);
        comboBox.ItemsSource = names;
        // An empty or blank saved name means the system default. Save turns the default entry back
        // into an empty string.
        comboBox.SelectedItem = string.IsNullOrWhiteSpace(savedName) ? DefaultDevice : savedName;
    }

    private void Save()
    {
        // The host must not be blank and both ports must parse within 1..65535. On failure nothing
        // is written and the window stays open.
        if (string.IsNullOrWhiteSpace(_hostTextBox.Text)
            || !int.TryParse(_mainPortTextBox.Text, out var mainPort) || mainPort is < 1 or > 65535
            || !int.TryParse(_audioPortTextBox.Text, out var audioPort) || audioPort is < 1 or > 65535)
        {
            _errorText.Text = "Enter the server's name and its ports (1 to 65535).";
            return;
        }

        _settings.ServerHost = _hostTextBox.Text.Trim();
        _settings.MainPort = mainPort;
        _settings.AudioPort = audioPort;
        // An empty display name is allowed. The watermark shows the machine name as the fallback.
        _settings.DisplayName = _displayNameTextBox.Text?.Trim() ?? string.Empty;
        // Index 0 ("Not set") or no selection (-1) both store an empty language code.
        _settings.SpokenLanguage = _languageComboBox.SelectedIndex > 0 ? AlreDexProtocol.SubtitleLanguages[_languageComboBox.SelectedIndex - 1].Code : string.Empty;
        // Until the device list has been read, the saved devices stay as they were.
        if (_microphoneComboBox.SelectedItem is string microphone)
            _settings.MicrophoneDeviceName = microphone == DefaultDevice ? string.Empty : microphone;
        if (_speakerComboBox.SelectedItem is string speaker)
            _settings.SpeakerDeviceName = speaker == DefaultDevice ? string.Empty : speaker;
        // The camera is saved as typed, trimmed. An empty value matches the "System default"
        // watermark.
        _settings.CameraDeviceName = _cameraTextBox.Text?.Trim() ?? string.Empty;
        Close(true);
    }
}
