/*
 * Distinguishes exporting chat messages from exporting subtitles.
 */
namespace GalreLor.Core.Chat;

public enum ChatExportKind
{
    Chat,
    Subtitle,
}
