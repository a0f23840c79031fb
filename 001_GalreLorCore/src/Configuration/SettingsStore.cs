using System.Text.Json;

namespace GalreLor.Core.Configuration;

/// <summary>
/// Keeps <see cref="ClientSettings"/> as a plain JSON file in the user's configuration folder
/// (on Linux <c>$XDG_CONFIG_HOME/GalreLor/settings.json</c>, by default under <c>~/.config</c>).
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GalreLor", "settings.json");

    /// <summary>
    /// A missing file gives the defaults; an unreadable or malformed one throws, so the caller
    /// can tell the user instead of silently overwriting it later.
    /// </summary>
    public async Task<ClientSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath))
            return new ClientSettings();
        await using var stream = File.OpenRead(FilePath);
        return await JsonSerializer.DeserializeAsync<ClientSettings>(stream, JsonOptions, cancellationToken)
            ?? new ClientSettings();
    }

    /// <summary>
    /// Writes a temporary file first and moves it over the old one, so a crash while saving never
    /// leaves a half-written settings file.
    /// </summary>
    public async Task SaveAsync(ClientSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporaryPath = FilePath + ".tmp";
        await using (var stream = File.Create(temporaryPath))
        {
            await JsonSerializer.SerializeAsync(stream, settings, JsonOptions, cancellationToken);
        }
        File.Move(temporaryPath, FilePath, overwrite: true);
    }
}
