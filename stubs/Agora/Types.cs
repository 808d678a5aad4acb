// Stands in for the Agora Unity SDK's types (namespace Agora.Rtc): the engine's interfaces, its
// event handler, its settings and results, with the members this project uses.
namespace Agora.Rtc
{
    public enum CHANNEL_PROFILE_TYPE { CHANNEL_PROFILE_LIVE_BROADCASTING }
    public enum AUDIO_SCENARIO_TYPE { AUDIO_SCENARIO_GAME_STREAMING }
    public enum AREA_CODE { AREA_CODE_GLOB }
    public enum DEGRADATION_PREFERENCE { MAINTAIN_QUALITY }
    public enum AUDIO_PROFILE_TYPE { AUDIO_PROFILE_MUSIC_HIGH_QUALITY }
    public enum CLIENT_ROLE_TYPE { CLIENT_ROLE_BROADCASTER }
    public enum VIDEO_SOURCE_TYPE { VIDEO_SOURCE_SCREEN_PRIMARY }
    /// <summary>
    /// These two enums have no members here, unlike Agora's, which list offline reasons and publish
    /// states.
    /// </summary>
    public enum USER_OFFLINE_REASON_TYPE { }
    public enum STREAM_PUBLISH_STATE { }
    public enum ScreenCaptureSourceType { ScreenCaptureSourceType_Window, ScreenCaptureSourceType_Screen }

    public enum CONNECTION_STATE_TYPE
    {
        CONNECTION_STATE_DISCONNECTED = 1,
        CONNECTION_STATE_CONNECTING,
        CONNECTION_STATE_CONNECTED,
        CONNECTION_STATE_RECONNECTING,
        CONNECTION_STATE_FAILED
    }

    /// <summary>
    /// Members are numbered 0 to 3 in order here, so their values differ from Agora's, which also
    /// defines reasons not listed here.
    /// </summary>
    public enum CONNECTION_CHANGED_REASON_TYPE
    {
        CONNECTION_CHANGED_CONNECTING,
        CONNECTION_CHANGED_JOIN_SUCCESS,
        CONNECTION_CHANGED_INVALID_TOKEN,
        CONNECTION_CHANGED_LEAVE_CHANNEL
    }

    public class RtcEngineContext
    {
        public string appId;
        public CHANNEL_PROFILE_TYPE channelProfile;
        public AUDIO_SCENARIO_TYPE audioScenario;
        public AREA_CODE areaCode;
    }

    public class VideoDimensions
    {
        public int width, height;

        public VideoDimensions(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class SIZE
    {
        public int width, height;

        public SIZE(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class VideoEncoderConfiguration
    {
        public VideoDimensions dimensions;
        public int frameRate;
        public DEGRADATION_PREFERENCE degradationPreference;
    }

    public class ScreenCaptureParameters
    {
        public VideoDimensions dimensions;
        public int frameRate;
        public bool captureMouseCursor;
        public int highLightWidth;
        public bool enableHighLight;
    }

    public class ScreenCaptureSourceInfo
    {
        public ScreenCaptureSourceType type;
        public ulong sourceId;
        public string sourceName;
    }

    public class DeviceInfo
    {
        public string deviceName;
    }

    public class RtcConnection
    {
        public string channelId;
        public uint localUid;
    }

    /// <summary>
    /// RtcStats has no fields here, unlike Agora's, which carries the call's statistics.
    /// </summary>
    public class RtcStats { }
    public class ClientRoleOptions { }
    public class Rectangle { }

    /// <summary>
    /// Only SetValue exists here; Agora's Optional also lets the value be read back and checked for
    /// presence, so values set on ChannelMediaOptions cannot be read in this stub.
    /// </summary>
    public class Optional<T>
    {
        private T _value;

        public void SetValue(T value)
        {
            _value = value;
        }
    }

    public class ChannelMediaOptions
    {
        public Optional<bool> publishCameraTrack = new Optional<bool>();
        public Optional<bool> publishMicrophoneTrack = new Optional<bool>();
        public Optional<bool> publishScreenTrack = new Optional<bool>();
        public Optional<bool> autoSubscribeVideo = new Optional<bool>();
        public Optional<bool> autoSubscribeAudio = new Optional<bool>();
    }

    public interface IAudioDeviceManager
    {
        DeviceInfo[] EnumeratePlaybackDevices();
        DeviceInfo[] EnumerateRecordingDevices();
    }

    public interface IRtcEngine
    {
        int Initialize(RtcEngineContext context);
        int InitEventHandler(IRtcEngineEventHandler engineEventHandler);
        int SetVideoEncoderConfiguration(VideoEncoderConfiguration config);
        int SetAudioProfile(AUDIO_PROFILE_TYPE profile);
        int SetClientRole(CLIENT_ROLE_TYPE role);
        int EnableSoundPositionIndication(bool enabled);
        int EnableVideo();
        int DisableVideo();
        int EnableAudio();
        int DisableAudio();
        IAudioDeviceManager GetAudioDeviceManager();
        ScreenCaptureSourceInfo[] GetScreenCaptureSources(SIZE thumbSize, SIZE iconSize, bool includeScreen);
        int JoinChannel(string token, string channelId, uint uid, ChannelMediaOptions options);
        int LeaveChannel();
        CONNECTION_STATE_TYPE GetConnectionState();
        int MuteAllRemoteVideoStreams(bool mute);
        int MuteAllRemoteAudioStreams(bool mute);
        int MuteRemoteVideoStream(uint uid, bool mute);
        int MuteRemoteAudioStream(uint uid, bool mute);
        int StartScreenCaptureByDisplayId(uint displayId, Rectangle regionRect, ScreenCaptureParameters captureParams);
        int StartScreenCaptureByWindowId(ulong windowId, Rectangle regionRect, ScreenCaptureParameters captureParams);
        int StopScreenCapture();
        int MuteLocalVideoStream(bool mute);
        int MuteLocalAudioStream(bool mute);
        int EnableLoopbackRecording(bool enabled, string deviceName);
        void Dispose(bool sync);
    }

    /// <summary>
    /// The engine's callbacks, raised on the thread that initialized the engine.
    /// </summary>
    public class IRtcEngineEventHandler
    {
        public virtual void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed) { }
        public virtual void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason) { }
        public virtual void OnUserMuteVideo(RtcConnection connection, uint remoteUid, bool muted) { }
        public virtual void OnUserMuteAudio(RtcConnection connection, uint remoteUid, bool muted) { }
        public virtual void OnJoinChannelSuccess(RtcConnection connection, int elapsed) { }
        public virtual void OnLeaveChannel(RtcConnection connection, RtcStats stats) { }
        public virtual void OnClientRoleChanged(RtcConnection connection, CLIENT_ROLE_TYPE oldRole, CLIENT_ROLE_TYPE newRole, ClientRoleOptions newRoleOptions) { }
        public virtual void OnConnectionStateChanged(RtcConnection connection, CONNECTION_STATE_TYPE state, CONNECTION_CHANGED_REASON_TYPE reason) { }
        public virtual void OnVideoPublishStateChanged(VIDEO_SOURCE_TYPE source, string channel, STREAM_PUBLISH_STATE oldState, STREAM_PUBLISH_STATE newState, int elapseSinceLastState) { }
    }
}
