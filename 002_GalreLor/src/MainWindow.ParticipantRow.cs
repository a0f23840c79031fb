/*
 * Nested types of MainWindow: ParticipantRow holds one participant's flags and turns them into
 * labels and enable or highlight switches for that participant's buttons, while the other two
 * types pair a version with an update manifest and carry mention data. ParticipantRow's properties
 * are init-only, so a changed flag needs a new row.
 */
#nullable disable
namespace GalreLor;

using QuavoVex;
using System.Windows;

public partial class MainWindow : Window {
    private sealed record UpdateInfo(Version Version, UpdateManifest Manifest);

    /// <summary>
    /// Only the first seven values are required; a row built without the rest has no mutes, no
    /// screen sharing and no language suffix.
    /// </summary>
    internal sealed record ParticipantRow(Guid ClientId, string Name, bool IsController, bool IsWebViewer, bool CommunicationAllowed, bool ShowCommunicationButton, bool ShowKickButton, bool MicrophoneMutedByOwner = false, bool SpeakerMutedByOwner = false, bool ShowAudioModerationButtons = false, bool IsSharingScreen = false, string LanguageCode = null) {

        /// <summary>
        /// With Name "Sam" and LanguageCode "de" this gives "Sam (de)"; a null or empty code gives
        /// just "Sam".
        /// </summary>
        public string DisplayLabel =>
            string.IsNullOrEmpty(LanguageCode) ? Name : Name + " (" + LanguageCode + ")";
        public string CommunicationButtonText {
            get {
                if (!CommunicationAllowed)
                    return "Allow communication";
                return "Revoke communication";
            }
        }
        public bool CanGrantRemoteControl => IsSharingScreen;
        public string RemoteControlButtonText {
            get {
                if (!IsSharingScreen)
                    return "While you are not sharing your screen, there is nothing to hand over - start sharing first.";
                return IsController
                    ? "Click to take remote control of your screen away from this participant again."
                    : "Click to let this participant control your shared screen.";
            }
        }
        /// <summary>
        /// Highlights the handover only while sharing and before this participant already has
        /// control.
        /// </summary>
        public bool HighlightRemoteControl => IsSharingScreen && !IsController;
        /// <summary>
        /// Muting is one-way from the owner's side, so the button turns off once the flag is set.
        /// </summary>
        public bool CanMuteMicrophone => !MicrophoneMutedByOwner;
        public bool CanMuteSpeaker => !SpeakerMutedByOwner;
        public string MicrophoneButtonText {
            get {
                if (!MicrophoneMutedByOwner)
                    return "Mute this participant's microphone. You cannot switch it back on afterwards.";
                return "You muted this participant's microphone. Only they can switch it back on.";
            }
        }
        public string SpeakerButtonText {
            get {
                if (!SpeakerMutedByOwner)
                    return "Stop sending room audio to this participant. You cannot switch it back on afterwards.";
                return "You muted this participant's room audio. Only they can switch it back on.";
            }
        }
    }

    private sealed class MentionCandidate {
        public Guid ClientId { get; init; }
        /// <summary>
        /// Defaults keep Name and Display from starting out null.
        /// </summary>
        public string Name { get; init; } = string.Empty;
        public string Display { get; init; } = string.Empty;
    }
}
