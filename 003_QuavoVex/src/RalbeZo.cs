/*
 * One flat message type carries every field that any message may need, and two small records nest
 * inside it as owned-room lists. JsonSerialize turns an instance into a JSON string through
 * Newtonsoft.Json. Because all three classes opt in, only members marked JsonProperty are written
 * or read, so the computed ParticipantName never appears on the wire. Fields that are not set keep
 * their initial values: empty strings, null, Guid.Empty, false or zero. Nullable numbers and times
 * stay null, which keeps "not sent" apart from zero.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace QuavoVex
{
    /// <summary>
    /// Opt-in mode means a property added later without JsonProperty is silently left out of both
    /// serialization and deserialization.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class RalbeZo
    {
        /// <summary>
        /// Action and RoomId start as empty strings rather than null, so a fresh instance
        /// serializes them as "" and readers need no null check after construction.
        /// </summary>
        [JsonProperty] public string Action { get; set; } = "";
        [JsonProperty] public string RoomId { get; set; } = "";
        /// <summary>
        /// Gets the explicit PIN/passcode created by the room owner.
        /// </summary>
        [JsonProperty] public string RoomPin { get; set; }
        /// <summary>
        /// These strings have no initializer and stay null until assigned. Under default Newtonsoft
        /// settings the null is still written as an explicit JSON null.
        /// </summary>
        [JsonProperty] public string OwnerSecretHash { get; set; }
        [JsonProperty] public string OwnerSecretSalt { get; set; }
        [JsonProperty] public string Secret { get; set; } = "";
        [JsonProperty] public string ComputerName { get; set; } = "";
        /// <summary>
        /// Guid fields default to Guid.Empty. That is the all-zero Guid, so a receiver cannot tell
        /// an unset id from one that was sent as empty.
        /// </summary>
        [JsonProperty] public System.Guid ClientId { get; set; } = System.Guid.Empty;
        /// <summary>
        /// There is no initializer here, but Guid is a struct, so the starting value is Guid.Empty,
        /// just as for ClientId.
        /// </summary>
        [JsonProperty] public System.Guid ClientInstallationId { get; set; }
        [JsonProperty] public string ClientPlatform { get; set; }
        [JsonProperty] public string AudioSessionToken { get; set; }
        [JsonProperty] public string SupporterKey { get; set; }
        [JsonProperty] public string SupporterId { get; set; }
        [JsonProperty] public string SupporterLicenseState { get; set; }
        /// <summary>
        /// The explicit false initializers match the CLR default for bool, so they change nothing
        /// at runtime.
        /// </summary>
        [JsonProperty] public bool IsSupporter { get; set; } = false;
        [JsonProperty] public bool IsRoomOwner { get; set; } = false;
        /// <summary>
        /// Sent in CONNECT: a supporter wants guests to share their screen on joining.
        /// </summary>
        [JsonProperty] public bool GuestAutoShare { get; set; } = false;
        /// <summary>
        /// Both lists are null until assigned, unlike OwnedRoomInfo.Participants, which starts
        /// empty. Code that enumerates them must check for null.
        /// </summary>
        [JsonProperty] public List<string> ReservedRoomIds { get; set; }
        [JsonProperty] public List<string> OwnerSecretRoomIds { get; set; }
        [JsonProperty] public bool IsWebViewer { get; set; } = false;
        [JsonProperty] public bool WebViewersAllowed { get; set; } = false;
        [JsonProperty] public bool WebGatewayAvailable { get; set; } = false;
        [JsonProperty] public string WebViewerUrl { get; set; }
        [JsonProperty] public bool SessionRecordingAvailable { get; set; } = false;
        [JsonProperty] public bool DemoModeAvailable { get; set; } = false;
        [JsonProperty] public bool TranscriptionAvailable { get; set; } = false;
        [JsonProperty] public string SpokenLanguage { get; set; }
        [JsonProperty] public string TranscriptText { get; set; }
        [JsonProperty] public string TranscriptLanguage { get; set; }
        /// <summary>
        /// TranscriptSegmentId starts at 0, so a value of 0 cannot be told apart from a segment
        /// that was never set.
        /// </summary>
        [JsonProperty] public long TranscriptSegmentId { get; set; } = 0;
        [JsonProperty] public bool TranscriptFinal { get; set; } = false;
        [JsonProperty] public bool TranslateChat { get; set; } = false;
        [JsonProperty] public System.Guid ChatMessageId { get; set; } = System.Guid.Empty;
        [JsonProperty] public string ChatTranslationLanguage { get; set; }
        [JsonProperty] public bool IsDemoRoom { get; set; } = false;
        [JsonProperty] public bool IsTrialRoom { get; set; } = false;
        [JsonProperty] public string DemoRoomToken { get; set; }
        /// <summary>
        /// The nullable limits start as null. With default settings a null is written as JSON null
        /// and read back as null, while 0 is sent as a real value, so consumers can tell "no limit
        /// given" from zero.
        /// </summary>
        [JsonProperty] public int? DemoJoinWindowMinutes { get; set; } = null;
        [JsonProperty] public int? DemoRoomDurationMinutes { get; set; } = null;
        [JsonProperty] public int? DemoMaxParticipants { get; set; } = null;
        [JsonProperty] public string LicenseInfoUrl { get; set; }
        [JsonProperty] public System.Guid CommunicationGrantId { get; set; } = System.Guid.Empty;
        [JsonProperty] public string CommunicationGrantToken { get; set; }
        [JsonProperty] public bool CommunicationAllowed { get; set; } = false;
        [JsonProperty] public bool ChatAllowed { get; set; } = false;
        [JsonProperty] public bool MicrophoneAllowed { get; set; } = false;
        [JsonProperty] public bool AutoAllowCommunication { get; set; } = false;
        [JsonProperty] public bool MicrophoneMutedByOwner { get; set; } = false;
        [JsonProperty] public bool SpeakerMutedByOwner { get; set; } = false;
        [JsonProperty] public bool MicrophoneLive { get; set; } = false;
        [JsonProperty] public bool SpeakerLive { get; set; } = false;
        /// <summary>
        /// Gets whether an owner intentionally keeps the room registered without another participant connected.
        /// </summary>
        [JsonProperty] public bool KeepRoomOpen { get; set; } = false;
        [JsonProperty] public string TargetRoomId { get; set; }
        [JsonProperty] public bool ToRoomOwner { get; set; } = false;
        [JsonProperty] public string FromRoomId { get; set; }
        [JsonProperty] public string AwayRoomOwnerName { get; set; }
        [JsonProperty] public string ChatMessage { get; set; } = "";
        [JsonProperty] public System.Guid CurrentSharerId { get; set; } = System.Guid.Empty;
        /// <summary>
        /// OwnedRooms stays null until a sender fills it, so a message without room data carries a
        /// JSON null rather than an empty array.
        /// </summary>
        [JsonProperty] public List<OwnedRoomInfo> OwnedRooms { get; set; }
        [JsonProperty] public string RoomCloseReason { get; set; } = null;
        [JsonProperty] public int? RetryAfterSeconds { get; set; } = null;
        /// <summary>
        /// Gets an optional participant label. Empty or missing values use ComputerName.
        /// </summary>
        [JsonProperty] public string DisplayName { get; set; }

        /// <summary>
        /// Gets the name presented to other participants: the trimmed DisplayName, or ComputerName when
        /// DisplayName is empty.
        /// </summary>
        [JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnore]
        public string ParticipantName => string.IsNullOrWhiteSpace(DisplayName) ? ComputerName : DisplayName.Trim();
        /// <summary>
        /// Width and Height both start at 0, so a message that never sets them reports a zero-sized
        /// area.
        /// </summary>
        [JsonProperty] public int Width { get; set; } = 0;
        [JsonProperty] public int Height { get; set; } = 0;
        [JsonProperty] public string MouseButton { get; set; } = string.Empty;
        [JsonProperty] public string CursorType { get; set; } = string.Empty;
        [JsonProperty] public string ClipboardRtf { get; set; } = null;
        [JsonProperty] public string ClipboardHtml { get; set; } = null;
        [JsonProperty] public string ClipboardError { get; set; } = null;
        [JsonProperty] public System.Guid ClipboardRequestId { get; set; } = System.Guid.Empty;
        [JsonProperty] public System.Guid TargetClientId { get; set; } = System.Guid.Empty;
        [JsonProperty] public int ScreenContentLength { get; set; } = 0;
        [JsonProperty] public int ProtocolVersion { get; set; } = 0;
        [JsonProperty] public long MediaRevision { get; set; } = 0;
        [JsonProperty] public List<System.Guid> CameraParticipantIds { get; set; }
        /// <summary>
        /// This is the only string that starts with a non-empty value. Every fresh instance
        /// serializes RoomMediaMode as "Cameras" unless a sender overwrites it, and a missing key
        /// on read keeps that value.
        /// </summary>
        [JsonProperty] public string RoomMediaMode { get; set; } = "Cameras";
        [JsonProperty] public bool CameraDesired { get; set; } = false;
        [JsonProperty] public string MediaRejectReason { get; set; } = null;
        [JsonProperty] public int? MaxActiveCameras { get; set; } = null;
        [JsonProperty] public double CursorX { get; set; } = 0.0;
        [JsonProperty] public double CursorY { get; set; } = 0.0;
        [JsonProperty] public int MouseWheelDelta { get; set; } = 0;
        [JsonProperty] public int KeyCode { get; set; } = 0;
        [JsonProperty] public string LatestClientVersion { get; set; }
        [JsonProperty] public string ServerVersion { get; set; }
        [JsonProperty] public string UpdateDownloadUrl { get; set; }
        [JsonProperty] public string LicensedTo { get; set; }
        [JsonProperty] public string LicensedServerHost { get; set; }
        [JsonProperty] public string LicenseState { get; set; }
        /// <summary>
        /// The nullable time values stay null until set. When set, Newtonsoft's default ISO format
        /// writes them with their offset, which keeps the instant intact across the round trip.
        /// </summary>
        [JsonProperty] public System.DateTimeOffset? LicenseValidUntilUtc { get; set; } = null;
        [JsonProperty] public int? LicenseMaxConcurrentRooms { get; set; } = null;
        [JsonProperty] public int? LicenseMaxParticipantsPerRoom { get; set; } = null;
        [JsonProperty] public int? LicenseMaxRoomDurationMinutes { get; set; } = null;
        [JsonProperty] public int? LicenseRoomSlotCooldownMinutes { get; set; } = null;
        [JsonProperty] public int? LicenseSupporterCount { get; set; } = null;
        [JsonProperty] public int? LicenseMaxInvalidRoomIdAttemptsPerClient { get; set; } = null;
        [JsonProperty] public int? LicenseClientLockoutMinutes { get; set; } = null;
        [JsonProperty] public System.DateTimeOffset? RoomExpiresAtUtc { get; set; } = null;
        [JsonProperty] public int? RoomRemainingSeconds { get; set; } = null;
        [JsonProperty] public System.DateTimeOffset? RoomSlotAvailableAtUtc { get; set; } = null;
        [JsonProperty] public int? RoomSlotRemainingSeconds { get; set; } = null;

        /// <summary>
        /// SerializeObject is called with no explicit settings, so any global
        /// JsonConvert.DefaultSettings applies. Otherwise output is compact and includes nulls, and
        /// the opt-in attribute restricts it to JsonProperty members.
        /// </summary>
        public string JsonSerialize()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    /// <summary>
    /// An owned-room entry is also opt-in. It nests inside RalbeZo.OwnedRooms, so it serializes as
    /// part of the parent message.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class OwnedRoomInfo
    {
        [JsonProperty] public string RoomId { get; set; } = "";
        /// <summary>
        /// Participants starts as an empty list. When the key is missing on read, the list stays
        /// empty, so code that enumerates it needs no null check for that case.
        /// </summary>
        [JsonProperty] public List<OwnedRoomParticipant> Participants { get; set; } = new();
        /// <summary>
        /// ParticipantCount is a separate field. Nothing here keeps it equal to Participants.Count,
        /// so the two can disagree if a sender fills only one.
        /// </summary>
        [JsonProperty] public int ParticipantCount { get; set; } = 0;
        [JsonProperty] public bool OwnerPresent { get; set; } = false;
        [JsonProperty] public string RoomPin { get; set; } = null;
        [JsonProperty] public bool WebViewersAllowed { get; set; } = false;
    }

    /// <summary>
    /// A per-participant entry for an owned room carries the owner's two mute flags alongside the
    /// identity fields.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class OwnedRoomParticipant
    {
        [JsonProperty] public System.Guid ClientId { get; set; } = System.Guid.Empty;
        /// <summary>
        /// DisplayName starts as "" here, while RalbeZo.DisplayName starts as null, so the two
        /// classes differ when the name is not set.
        /// </summary>
        [JsonProperty] public string DisplayName { get; set; } = "";
        [JsonProperty] public bool IsWebViewer { get; set; } = false;
        [JsonProperty] public bool MicrophoneMutedByOwner { get; set; } = false;
        [JsonProperty] public bool SpeakerMutedByOwner { get; set; } = false;
    }
}
