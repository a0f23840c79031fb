using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace QuavoVex;

/// <summary>
/// Small protocol helpers shared by the clients: language badges, the platform text sent in
/// CONNECT, the update user agent, web viewer links and the chat image check.
/// </summary>
public static class AlreDexProtocol
{
    /// <summary>A spoken or subtitle language: its code (lower case) and its own name.</summary>
    public sealed record SubtitleLanguage(string Code, string NativeName);

    /// <summary>
    /// The languages a participant can pick as spoken language; the first entry is the default.
    /// </summary>
    public static IReadOnlyList<SubtitleLanguage> SubtitleLanguages { get; } =
    [
        new("de", "Deutsch"),
        new("en", "English"),
        new("fr", "Français"),
        new("es", "Español"),
        new("it", "Italiano"),
        new("nl", "Nederlands"),
        new("pl", "Polski"),
        new("pt", "Português"),
        new("tr", "Türkçe"),
        new("ru", "Русский"),
        new("uk", "Українська"),
        new("ar", "العربية"),
        new("zh", "中文"),
        new("ja", "日本語")
    ];

    static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff"
    };

    /// <summary>
    /// The upper-case badge of a language code ("de" gives "DE"); null or blank gives an empty
    /// string, never null.
    /// </summary>
    public static string FormatLanguageBadge(string? languageCode)
        => string.IsNullOrWhiteSpace(languageCode) ? string.Empty : languageCode.Trim().ToUpperInvariant();

    /// <summary>The operating system and architecture, as sent in CONNECT's ClientPlatform.</summary>
    public static string DescribeClientPlatform()
        => $"{RuntimeInformation.OSDescription.Trim()} ({RuntimeInformation.OSArchitecture})";

    /// <summary>The User-Agent of update downloads.</summary>
    public static string BuildUpdateUserAgent(string version)
        => $"GalreLor/{version} ({DescribeClientPlatform()})";

    /// <summary>
    /// The browser link of a room on the server's web gateway; empty when the server offers no
    /// gateway address or no room is known.
    /// </summary>
    public static string BuildWebViewerUrl(string? webViewerUrl, string? roomId)
    {
        if (string.IsNullOrWhiteSpace(webViewerUrl) || string.IsNullOrWhiteSpace(roomId))
        {
            return string.Empty;
        }
        string baseUrl = webViewerUrl.Trim();
        return baseUrl + (baseUrl.Contains('?') ? "&" : "?") + "room=" + Uri.EscapeDataString(roomId.Trim());
    }

    /// <summary>Whether a file name has the extension of an image the chat shows as a thumbnail.</summary>
    public static bool IsImageFileName(string path)
        => ImageExtensions.Contains(Path.GetExtension(path));
}
