using Avalonia.Input;

namespace GalreLor.Linux.Platform;

/// <summary>
/// Remote keys travel as Windows virtual-key codes, as the WPF client sends them. The controller
/// turns Avalonia keys into these codes; the sharer turns them into X11 keysyms for xdotool.
/// Punctuation keys follow the US layout, as the VK_OEM_* codes do.
/// </summary>
internal static class WindowsVirtualKeys
{
    /// <summary>
    /// Keys outside the letter, digit, numpad and function ranges. Key.None marks codes only a
    /// Windows controller sends (the side-less Shift, Ctrl and Alt).
    /// </summary>
    private static readonly (Key Key, int VirtualKey, string Keysym)[] Named =
    [
        (Key.Back, 0x08, "BackSpace"), (Key.Tab, 0x09, "Tab"), (Key.Clear, 0x0C, "Clear"), (Key.Return, 0x0D, "Return"),
        (Key.None, 0x10, "Shift_L"), (Key.None, 0x11, "Control_L"), (Key.None, 0x12, "Alt_L"),
        (Key.Pause, 0x13, "Pause"), (Key.CapsLock, 0x14, "Caps_Lock"), (Key.Escape, 0x1B, "Escape"), (Key.Space, 0x20, "space"),
        (Key.PageUp, 0x21, "Prior"), (Key.PageDown, 0x22, "Next"), (Key.End, 0x23, "End"), (Key.Home, 0x24, "Home"),
        (Key.Left, 0x25, "Left"), (Key.Up, 0x26, "Up"), (Key.Right, 0x27, "Right"), (Key.Down, 0x28, "Down"),
        (Key.PrintScreen, 0x2C, "Print"), (Key.Insert, 0x2D, "Insert"), (Key.Delete, 0x2E, "Delete"),
        (Key.LWin, 0x5B, "Super_L"), (Key.RWin, 0x5C, "Super_R"), (Key.Apps, 0x5D, "Menu"),
        (Key.Multiply, 0x6A, "KP_Multiply"), (Key.Add, 0x6B, "KP_Add"), (Key.Separator, 0x6C, "KP_Separator"),
        (Key.Subtract, 0x6D, "KP_Subtract"), (Key.Decimal, 0x6E, "KP_Decimal"), (Key.Divide, 0x6F, "KP_Divide"),
        (Key.NumLock, 0x90, "Num_Lock"), (Key.Scroll, 0x91, "Scroll_Lock"),
        (Key.LeftShift, 0xA0, "Shift_L"), (Key.RightShift, 0xA1, "Shift_R"), (Key.LeftCtrl, 0xA2, "Control_L"),
        (Key.RightCtrl, 0xA3, "Control_R"), (Key.LeftAlt, 0xA4, "Alt_L"), (Key.RightAlt, 0xA5, "Alt_R"),
        (Key.VolumeMute, 0xAD, "XF86AudioMute"), (Key.VolumeDown, 0xAE, "XF86AudioLowerVolume"), (Key.VolumeUp, 0xAF, "XF86AudioRaiseVolume"),
        (Key.MediaNextTrack, 0xB0, "XF86AudioNext"), (Key.MediaPreviousTrack, 0xB1, "XF86AudioPrev"),
        (Key.MediaStop, 0xB2, "XF86AudioStop"), (Key.MediaPlayPause, 0xB3, "XF86AudioPlay"),
        (Key.OemSemicolon, 0xBA, "semicolon"), (Key.OemPlus, 0xBB, "equal"), (Key.OemComma, 0xBC, "comma"),
        (Key.OemMinus, 0xBD, "minus"), (Key.OemPeriod, 0xBE, "period"), (Key.OemQuestion, 0xBF, "slash"),
        (Key.OemTilde, 0xC0, "grave"), (Key.OemOpenBrackets, 0xDB, "bracketleft"), (Key.OemPipe, 0xDC, "backslash"),
        (Key.OemCloseBrackets, 0xDD, "bracketright"), (Key.OemQuotes, 0xDE, "apostrophe"), (Key.OemBackslash, 0xE2, "less")
    ];

    /// <summary>The Windows virtual-key code of a key; 0 when it has none.</summary>
    public static int FromKey(Key key) => key switch
    {
        Key.None => 0,
        >= Key.A and <= Key.Z => 0x41 + (key - Key.A),
        >= Key.D0 and <= Key.D9 => 0x30 + (key - Key.D0),
        >= Key.NumPad0 and <= Key.NumPad9 => 0x60 + (key - Key.NumPad0),
        >= Key.F1 and <= Key.F24 => 0x70 + (key - Key.F1),
        _ => Named.FirstOrDefault(entry => entry.Key == key).VirtualKey
    };

    /// <summary>The X11 keysym name xdotool understands for a virtual-key code; null when unknown.</summary>
    public static string? ToKeysym(int virtualKey) => virtualKey switch
    {
        >= 0x41 and <= 0x5A => ((char)('a' + (virtualKey - 0x41))).ToString(),
        >= 0x30 and <= 0x39 => ((char)virtualKey).ToString(),
        >= 0x60 and <= 0x69 => "KP_" + (virtualKey - 0x60),
        >= 0x70 and <= 0x87 => "F" + (virtualKey - 0x6F),
        _ => Named.FirstOrDefault(entry => entry.VirtualKey == virtualKey).Keysym
    };
}
