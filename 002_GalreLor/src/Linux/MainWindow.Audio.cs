using QuavoVex;

namespace GalreLor.Linux;

/// <summary>
/// The room audio through PipeWire: the audio channel of the session, the microphone and sound
/// buttons, the owner's mutes and the microphone level meter. The state sent to the room
/// (AUDIO_STATE) is the microphone and the sound as they are, after the user's and the owner's
/// mutes.
/// </summary>
public sealed partial class MainWindow
{
    private async Task StartAudioAsync(RalbeZo ready)
    {
        try
        {
            await _audio.ConnectAsync(_settings.ServerHost, _settings.AudioPort, _lastRoomId, ready.ClientId, OwnName,
                _settings.MicrophoneDeviceName, _settings.SpeakerDeviceName, ready.AudioSessionToken ?? string.Empty);
            await _audio.SetStreamingEnabledAsync(true);
            ApplyAudioMutes();
            _audioLevelTimer.Start();
        }
        catch (Exception error)
        {
            SetStatus("The audio channel could not be opened: " + error.Message, true);
        }
    }

    private async Task StopAudioAsync()
    {
        _audioLevelTimer.Stop();
        _lastReportedAudioState = null;
        await _audio.DisconnectAsync();
    }

    /// <summary>
    /// After an owner's mute one click switches the microphone back on and tells the room;
    /// otherwise the click only toggles the local mute.
    /// </summary>
    private void ToggleMicrophoneMute()
    {
        if (_ownMicrophoneMutedByOwner)
        {
            _ownMicrophoneMutedByOwner = false;
            _ownerMutedMicrophones.Remove(_connection.ClientId);
            _microphoneMuted = false;
            if (_connection.IsConnected)
                _ = SendMessageAsync(new RalbeZo { Action = "UNMUTE_SELF_MICROPHONE" });
            SetStatus("Microphone switched back on.", false);
        }
        else
        {
            _microphoneMuted = !_microphoneMuted;
            SetStatus(_microphoneMuted ? "Microphone muted." : "Microphone unmuted.", false);
        }
        ApplyAudioMutes();
    }

    private void ToggleSpeakerMute()
    {
        if (_ownSpeakerMutedByOwner)
        {
            _ownSpeakerMutedByOwner = false;
            _ownerMutedSpeakers.Remove(_connection.ClientId);
            _speakerMuted = false;
            if (_connection.IsConnected)
                _ = SendMessageAsync(new RalbeZo { Action = "UNMUTE_SELF_SPEAKER" });
            SetStatus("Room audio switched back on.", false);
        }
        else
        {
            _speakerMuted = !_speakerMuted;
            SetStatus(_speakerMuted ? "Room audio muted." : "Room audio unmuted.", false);
        }
        ApplyAudioMutes();
    }

    /// <summary>
    /// Applies the user's and the owner's mutes to capture and playback, shows them on the buttons
    /// and tells the room when they changed.
    /// </summary>
    private void ApplyAudioMutes()
    {
        var state = (Capturing: !_microphoneMuted && !_ownMicrophoneMutedByOwner, Playing: !_speakerMuted && !_ownSpeakerMutedByOwner);
        _audio.SetMuted(!state.Capturing);
        _audio.SetPlaybackMuted(!state.Playing);
        UpdateUiState();
        if (_mediaCoordinator is not { } coordinator || !_audio.IsConnected || _lastReportedAudioState == state)
            return;
        _lastReportedAudioState = state;
        _ = coordinator.SetLocalAudioStateAsync(state.Capturing, state.Playing);
    }
}
