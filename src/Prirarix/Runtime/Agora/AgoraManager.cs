/*
 * Wraps one Agora RTC engine used for screen sharing. Start creates and configures the engine with
 * video and audio disabled, and joining a channel publishes only the screen track. A set of
 * SharingState flags decides what is published. Every real change to the set reruns
 * UpdateFromStates, which mutes or unmutes local video and audio and starts or stops loopback
 * recording of the chosen playback device. The flags come from the multiplayer connection, from
 * screen capture, from the mute/unmute calls that also upload to Firestore, and from tracked user
 * data. Engine calls are serialized through one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Agora.Rtc;
using Atils.Runtime.Extensions;
using AudioDeviceManager;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.FMETP;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using Newtonsoft.Json;
using UnityEngine;
using Zenject;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.Network.Management;

namespace Prirarix.Runtime.Agora
{
    public class AgoraManager : MonoBehaviour
    {
        private const string AGORA_ALD = "PrirarixAudio";
        public const string PLATFORM_DEFAULT_AUDIO_DEVICE_NAME = "PrirarixAudio"; // The name specific driver PrirarixAudio installed with this application

        /// <summary>
        /// Raised after every local video mute or unmute, carrying CanShareVideo at that moment.
        /// The audio event below works the same way with CanShareAudio.
        /// </summary>
        public Action<bool> OnShareVideoStateChangeCalledEvent { get; set; }
        public Action<bool> OnShareAudioStateChangeCalledEvent { get; set; }
        /// <summary>
        /// Raised only when SetIsOnBigScreenState actually changes the value.
        /// </summary>
        public Action<bool> OnBigScreenStateChangeCalledEvent { get; set; }

        /// <summary>
        /// True while a loopback device name is recorded. The name is set on every enable request
        /// and cleared on every disable, whatever the engine returned.
        /// </summary>
        public bool IsLoopbackEnabled => _activeLoopbackDeviceName.IsNullOrEmptyOrWhiteSpace() == false;
        public bool HasSharingVideoState => IsStateExist(new[] { SharingState.SharingVideo });
        public bool HasSharingAudioState => IsStateExist(new[] { SharingState.SharingAudio });
        public bool IsOnBigScreen { get; private set; }
        /// <summary>
        /// All three flags are required. Example: {Connected, CapturingScreen} gives false, and
        /// adding SharingVideo makes it true.
        /// </summary>
        public bool CanShareVideo => IsStateExist(new[] { SharingState.Connected
            , SharingState.CapturingScreen
            , SharingState.SharingVideo });
        /// <summary>
        /// Audio is published only on top of video. {Connected, CapturingScreen, SharingAudio}
        /// stays false until SharingVideo is added as well.
        /// </summary>
        public bool CanShareAudio => CanShareVideo && IsStateExist(new[] { SharingState.SharingAudio });
        public CONNECTION_STATE_TYPE ConnectionState
        {
            get
            {
                lock (_engineLock)
                {
                    // Reports disconnected when no engine exists, which is the case before Start
                    // and after OnDestroy.
                    return _agoraEngine != null ? _agoraEngine.GetConnectionState() : CONNECTION_STATE_TYPE.CONNECTION_STATE_DISCONNECTED;
                }
            }
        }
        /// <summary>
        /// Each comparison reads ConnectionState again, so this can take the lock and query the
        /// engine up to three times.
        /// </summary>
        public bool IsConnectedOrConnecting => ConnectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTED ||
                                                ConnectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_CONNECTING ||
                                                ConnectionState == CONNECTION_STATE_TYPE.CONNECTION_STATE_RECONNECTING;

        [SerializeField] private AgoraAppConfig _agoraAppConfig;

        [Inject] private FirebaseFirestoreService _firebaseFirestoreService;
        [Inject] private FirebaseDatabaseService _firebaseDatabaseService;
        [Inject] private AgoraEventHandler _agoraEventHandler;
        [Inject] private PopupPanel _popupPanel;
        [Inject] private MultiplayerConnection _multiplayerConnection;
        [Inject] private FmetpStreamBroadcaster _fmetpStreamBroadcaster;

        /// <summary>
        /// Created in InitializeEngine and set to null in OnDestroy. Apart from ConnectionState and
        /// Disconnect, the methods here use it without a null check, so they expect Start to have
        /// run.
        /// </summary>
        private IRtcEngine _agoraEngine;
        private readonly object _engineLock = new object(); // Lock object for thread safety
        /// <summary>
        /// Built once in SetChannelMediaOptions and reused by every Connect.
        /// </summary>
        private ChannelMediaOptions _channelMediaOptions;
        private bool _isLoopbackEnabledForTheFirstTime;

        /// <summary>
        /// Shared by the encoder configuration and the screen capture parameters, so both use
        /// 1280x720 at 24 fps.
        /// </summary>
        private readonly VideoDimensions _videoDimensions = new VideoDimensions(1280, 720);
        private readonly int _frameRate = 24;
        private readonly bool _captureMouseCursor = true;
        private readonly bool _enableHighLight = true;
        private readonly int _highLightWidth = 2;
        private readonly DEGRADATION_PREFERENCE _degradationPreference = DEGRADATION_PREFERENCE.MAINTAIN_QUALITY;
        /// <summary>
        /// The current flags. The set ignores duplicates, and AddState and RemoveState react only
        /// when the set actually changes.
        /// </summary>
        private HashSet<SharingState> _sharingStates = new HashSet<SharingState>();
        private string _activeLoopbackDeviceName = string.Empty;

        /// <summary>
        /// OnDisable removes the same three handlers, so a disabled manager ignores user-left,
        /// connection and user-data events.
        /// </summary>
        private void OnEnable()
        {
            _firebaseDatabaseService.OnUserLeftEvent += OnUserLeft;
            _multiplayerConnection.OnConnectionStateChangedEvent += OnConnectionStateChanged;
            UserDataChangeTracker.OnUserDataChangedEvent += UpdateStatesFromUserData;
        }

        private void OnDisable()
        {
            _firebaseDatabaseService.OnUserLeftEvent -= OnUserLeft;
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnConnectionStateChanged;
            UserDataChangeTracker.OnUserDataChangedEvent -= UpdateStatesFromUserData;
        }

        private void OnDestroy()
        {
            lock (_engineLock)
            {
                // The event handler is detached first, then the engine leaves the channel and is
                // disposed. The field is then nulled, which ConnectionState and Disconnect check
                // for.
                _agoraEngine.InitEventHandler(null);
                _agoraEngine.LeaveChannel();
                _agoraEngine.Dispose(false);
                _agoraEngine = null;
            }
        }

        private void Start()
        {
            Initialize();
        }

        #region Initialization
        /// <summary>
        /// The order matters. The engine must exist before it is configured or asked for devices.
        /// Stored user data is applied last, when the engine can already take the mute calls that
        /// flag changes trigger.
        /// </summary>
        private void Initialize()
        {
            InitializeEngine();
            SetAgoraEngineConfiguration();
            SetChannelMediaOptions();
            CheckForAgoraDriver();

            if (UserDataChangeTracker.TryGetUserData(out UserData userData))
            {
                UpdateStatesFromUserData(userData);
            }
        }

        private void InitializeEngine()
        {
            lock (_engineLock)
            {
                _agoraEngine = RtcEngine.CreateAgoraRtcEngine();
                RtcEngineContext context = new RtcEngineContext
                {
                    appId = _agoraAppConfig.AppId,
                    channelProfile = CHANNEL_PROFILE_TYPE.CHANNEL_PROFILE_LIVE_BROADCASTING,
                    audioScenario = AUDIO_SCENARIO_TYPE.AUDIO_SCENARIO_GAME_STREAMING,
                    areaCode = AREA_CODE.AREA_CODE_GLOB
                };

                _agoraEngine.Initialize(context);
                // Attaches the injected AgoraEventHandler, which logs callbacks, stores the local
                // uid and drops the multiplayer connection when the engine's connection fails.
                _agoraEngine.InitEventHandler(_agoraEventHandler);
            }
        }

        private void SetAgoraEngineConfiguration()
        {
            lock (_engineLock)
            {
                VideoEncoderConfiguration configuration = new VideoEncoderConfiguration
                {
                    dimensions = _videoDimensions,
                    frameRate = _frameRate,
                    degradationPreference = _degradationPreference
                };
                _agoraEngine.SetVideoEncoderConfiguration(configuration);
                _agoraEngine.SetAudioProfile(AUDIO_PROFILE_TYPE.AUDIO_PROFILE_MUSIC_HIGH_QUALITY);
                _agoraEngine.SetClientRole(CLIENT_ROLE_TYPE.CLIENT_ROLE_BROADCASTER);
                _agoraEngine.EnableSoundPositionIndication(false);
                // Video and audio stay disabled until OnConnectionStateChanged reports a
                // multiplayer connection.
                _agoraEngine.DisableVideo();
                _agoraEngine.DisableAudio();
            }
        }

        private void SetChannelMediaOptions()
        {
            // Only the screen track is published; camera and microphone tracks are not. Remote
            // video and audio are not auto-subscribed.
            _channelMediaOptions = new ChannelMediaOptions ();
            _channelMediaOptions.publishCameraTrack.SetValue(false);
            _channelMediaOptions.publishMicrophoneTrack.SetValue(false);
            _channelMediaOptions.publishScreenTrack.SetValue(true);
            _channelMediaOptions.autoSubscribeVideo.SetValue(false);
            _channelMediaOptions.autoSubscribeAudio.SetValue(false);
        }

        private void CheckForAgoraDriver()
        {
            lock (_engineLock)
            {
                IAudioDeviceManager audioDeviceManager = _agoraEngine.GetAudioDeviceManager(); 
                // The match is a case-insensitive substring test, so any playback device whose
                // name contains the driver name counts.
                bool hasInstallerAudioDriver = audioDeviceManager.EnumeratePlaybackDevices().Where(x => x.deviceName.IndexOf(PLATFORM_DEFAULT_AUDIO_DEVICE_NAME, StringComparison.OrdinalIgnoreCase) >= 0).Count() >= 1;

                if (!hasInstallerAudioDriver)
                {
                    // This only shows an error popup. Initialize still goes on to apply the stored
                    // user data.
                    _popupPanel.CreatePopup(PopupType.Error, $"Cannot find the {PLATFORM_DEFAULT_AUDIO_DEVICE_NAME} audio driver installed on your system. Please reinstall the application");
                    return;
                }
            }
        }
        #endregion

        public DeviceInfo[] GetInputAudioDevices()
        {
            lock (_engineLock)
            {
                IAudioDeviceManager audioDeviceManager = _agoraEngine.GetAudioDeviceManager();
                return audioDeviceManager.EnumerateRecordingDevices();
            }
        }

        public DeviceInfo[] GetOutputAudioDevices()
        {
            lock (_engineLock)
            {
                IAudioDeviceManager audioDeviceManager = _agoraEngine.GetAudioDeviceManager();
                return audioDeviceManager.EnumeratePlaybackDevices();
            }
        }

        public ScreenCaptureSourceInfo[] GetScreens()
        {
            lock (_engineLock)
            {
                SIZE thumbSize = new SIZE(1280, 720);
                SIZE iconSize = new SIZE(1280, 720);

                // Both the thumbnail and the icon are requested at 1280x720.
                return _agoraEngine.GetScreenCaptureSources(thumbSize, iconSize, true);
            }
        }

        /// <summary>
        /// Replaces any active loopback. Stopping first also switches output to the built-in
        /// speakers and waits two seconds. Enabling then waits one more second before onFinish
        /// runs. Example: switching from one device to another takes about three seconds.
        /// </summary>
        public async Task StartLoopbackRecording(string deviceName, Action onFinish = null)
        {
            if (IsLoopbackEnabled)
            {
                await StopLoopbackRecording();
            }

            EnableLoopbackRecordingPlatformDependent(true, deviceName);
            await Task.Delay(1000);

            onFinish?.Invoke();
        }

        /// <summary>
        /// Does nothing when no loopback device is recorded. Otherwise it disables loopback on the
        /// recorded device, then resets output to the built-in speakers, waiting one second after
        /// each step.
        /// </summary>
        public async Task StopLoopbackRecording()
        {
            if (IsLoopbackEnabled)
            {
                EnableLoopbackRecordingPlatformDependent(false, _activeLoopbackDeviceName);
                await Task.Delay(1000);
                AudioDeviceManagerWrapper.SetAudioOutputDeviceToBuiltInSpeakers();
                await Task.Delay(1000);
            }
        }

        public AgoraJoinChannelResult Connect(string channelName)
        {
            lock (_engineLock)
            {
                LogSystem.Log($"Agora connect");

                string appId = _agoraAppConfig.AppId;
                string appCertificate = _agoraAppConfig.AppCertificate;

                // 24 * 60 * 60 = 86400, so both the token and its privilege expire one day after
                // the token is built.
                uint expireTimeInSeconds = 24 * 60 * 60;

                // Uid 0 is passed to both the token and JoinChannel. The uid the connection ends
                // up with arrives in AgoraEventHandler.OnJoinChannelSuccess, which stores it.
                string token = AgoraIO.Media.RtcTokenBuilder2.buildTokenWithUid(appId, appCertificate, channelName, 0, AgoraIO.Media.RtcTokenBuilder2.Role.ROLE_PUBLISHER, expireTimeInSeconds, expireTimeInSeconds);
                int result = _agoraEngine.JoinChannel(token, channelName, 0, _channelMediaOptions);

                LogSystem.Log($"Agora join channel result: {result}");

                // Callers check Ok or ShutdownReason on the wrapped code. The Connected flag is
                // not set here; OnConnectionStateChanged sets it.
                return new AgoraJoinChannelResult(result);
            }
        }

        public void Disconnect()
        {
            // Connected is cleared before leaving, so UpdateFromStates mutes local video and audio
            // and stops loopback while the engine is still in the channel.
            RemoveState(SharingState.Connected);

            lock (_engineLock)
            {
                _agoraEngine?.LeaveChannel();
            }
        }

        public void MuteAllRemoteVideoStreams(bool mute)
        {
            lock (_engineLock)
            {
                _agoraEngine.MuteAllRemoteVideoStreams(mute);
            }
        }

        public void MuteAllRemoteAudioStreams(bool mute)
        {
            lock (_engineLock)
            {
                _agoraEngine.MuteAllRemoteAudioStreams(mute);
            }
        }

        public void MuteRemoteVideoStream(uint uid, bool mute)
        {
            lock (_engineLock)
            {
                // uid is unsigned, so this check only skips 0.
                if (uid <= 0) return;
                _agoraEngine.MuteRemoteVideoStream(uid, mute);
            }
        }

        public void MuteRemoteAudioStream(uint uid, bool mute)
        {
            lock (_engineLock)
            {
                if (uid <= 0) return;
                _agoraEngine.MuteRemoteAudioStream(uid, mute);
            }
        }

        /// <summary>
        /// Clears the local user's streaming values linked to the departed user's Agora id. The
        /// whole user record is uploaded, but only when ResetStreamingValues returns true.
        /// </summary>
        private void OnUserLeft(UserPresenceData userPresenceData)
        {
            if (UserDataChangeTracker.TryGetUserData(out UserData localUserData)
                && localUserData.ResetStreamingValues(userPresenceData.AgoraId))
            {
                _firebaseFirestoreService.UploadUserData(localUserData.ToDictionary()).Except();
            }
        }

        public void StartCaptureScreen(ScreenCaptureSourceInfo sourceInfo)
        {
            lock (_engineLock)
            {
                // A running capture is stopped first. The lock is re-entrant for the same thread,
                // so StopCaptureScreen taking it again here does not block.
                if (IsStateExist(new[] { SharingState.CapturingScreen }))
                {
                    StopCaptureScreen();
                }

                ScreenCaptureParameters parameters = new ScreenCaptureParameters
                {
                    dimensions = _videoDimensions,
                    frameRate = _frameRate,
                    captureMouseCursor = _captureMouseCursor,
                    highLightWidth = _highLightWidth,
                    enableHighLight = _enableHighLight
                };
                int result;

                // Window sources are captured by window id. Every other source type is captured by
                // its id cast to uint as a display id.
                switch (sourceInfo.type)
                {
                    case ScreenCaptureSourceType.ScreenCaptureSourceType_Window:
                        result = _agoraEngine.StartScreenCaptureByWindowId(sourceInfo.sourceId, null, parameters);
                        break;
                    default:
                        result = _agoraEngine.StartScreenCaptureByDisplayId((uint)sourceInfo.sourceId, null, parameters);
                        break;
                }

                // On success, the FMETP broadcaster is pointed at the primary screen source and
                // CapturingScreen is added, which can start sharing through UpdateFromStates. On
                // failure, only the popup is shown and no flag changes.
                if (result == 0)
                {
                    _fmetpStreamBroadcaster.SetVideoSource(0, "", VIDEO_SOURCE_TYPE.VIDEO_SOURCE_SCREEN_PRIMARY);
                    AddState(SharingState.CapturingScreen);
                    return;
                }
                _popupPanel.CreatePopup(PopupType.Error, "Failed to capture the screen. "
                    + "The application might not have the necessary permissions from the system. "
                    + $"Please check System Settings -> Privacy & Security. Error code: {result}.");
            }
        }

        public void StopCaptureScreen()
        {
            lock (_engineLock)
            {
                // Without CapturingScreen there is nothing to stop. Removing the flag mutes video
                // and audio through UpdateFromStates.
                if (IsStateExist(new[] { SharingState.CapturingScreen }) == false)
                {
                    return;
                }

                _agoraEngine.StopScreenCapture();
                _fmetpStreamBroadcaster.DisableVideoSource();
                RemoveState(SharingState.CapturingScreen);
            }
        }

        /// <summary>
        /// Each of these four methods changes the flag locally first, so publishing reacts at once.
        /// It then starts, without awaiting, a Firestore write of the matching isSharingVideo or
        /// isSharingAudio field.
        /// </summary>
        public void MuteSharingVideo()
        {
            RemoveState(SharingState.SharingVideo);
            _firebaseFirestoreService.UploadUserData("isSharingVideo", false).Except();
        }

        public void UnmuteSharingVideo()
        {
            AddState(SharingState.SharingVideo);
            _firebaseFirestoreService.UploadUserData("isSharingVideo", true).Except();
        }

        public void MuteSharingAudio()
        {
            RemoveState(SharingState.SharingAudio);
            _firebaseFirestoreService.UploadUserData("isSharingAudio", false).Except();
        }

        public void UnmuteSharingAudio()
        {
            AddState(SharingState.SharingAudio);
            _firebaseFirestoreService.UploadUserData("isSharingAudio", true).Except();
        }

        public void SetIsOnBigScreenState(bool isOnBigScreen)
        {
            // A repeated value raises no event.
            if (IsOnBigScreen != isOnBigScreen)
            {
                IsOnBigScreen = isOnBigScreen;
                OnBigScreenStateChangeCalledEvent?.Invoke(IsOnBigScreen);
            }
        }

        /// <summary>
        /// Handles the multiplayer connection, not the Agora channel. On connect, it enables the
        /// engine's video and audio, mutes every remote stream, then adds Connected. On disconnect,
        /// it only removes Connected and does not leave the Agora channel.
        /// </summary>
        private void OnConnectionStateChanged(bool isConnected)
        {
            lock (_engineLock)
            {
                if (isConnected == false)
                {
                    RemoveState(SharingState.Connected);
                    return;
                }

                _agoraEngine.EnableVideo();
                _agoraEngine.EnableAudio();
                _agoraEngine.MuteAllRemoteVideoStreams(true);
                _agoraEngine.MuteAllRemoteAudioStreams(true);

                AddState(SharingState.Connected);
            }
        }

        /// <summary>
        /// Mirrors the stored sharing flags into the set. Flags that already match trigger nothing.
        /// </summary>
        private void UpdateStatesFromUserData(UserData userData)
        {
            UpdateState(SharingState.SharingVideo, userData.IsSharingVideo);
            UpdateState(SharingState.SharingAudio, userData.IsSharingAudio);
        }

        private bool IsStateExist(params SharingState[] sharingStates)
        {
            // True only if every given flag is present. An empty argument list yields true.
            return sharingStates.All(x => _sharingStates.Contains(x));
        }

        private void UpdateState(SharingState sharingState, bool shouldAdd)
        {
            if (shouldAdd)
            {
                AddState(sharingState);
            }
            else
            {
                RemoveState(sharingState);
            }
        }

        private void AddState(SharingState sharingState)
        {
            if (_sharingStates.Add(sharingState))
            {
                UpdateFromStates();
            }
        }

        private void RemoveState(SharingState sharingState)
        {
            if (_sharingStates.Remove(sharingState))
            {
                UpdateFromStates();
            }
        }

        /// <summary>
        /// Runs on every flag change. While sharing is not allowed, the stop path repeats on each
        /// change. Allowing audio also starts loopback on the device name saved in PlayerPrefs
        /// under sharingAudioDeviceName.
        /// </summary>
        private void UpdateFromStates()
        {
            if (CanShareVideo)
            {
                StartShareVideo();
            }
            else
            {
                StopShareVideo();
            }

            if (CanShareAudio)
            {
                StartShareAudio().Except();
                StartLoopbackRecording(PlayerPrefs.GetString("sharingAudioDeviceName", string.Empty)).Except();
            }
            else
            {
                StopShareAudio();
                StopLoopbackRecording().Except();
            }
        }

        private void StartShareVideo()
        {
            lock (_engineLock)
            {
                _agoraEngine.MuteLocalVideoStream(false);
                OnShareVideoStateChangeCalledEvent?.Invoke(CanShareVideo);
            }
        }

        private void StopShareVideo()
        {
            lock (_engineLock)
            {
                _agoraEngine.MuteLocalVideoStream(true);
                OnShareVideoStateChangeCalledEvent?.Invoke(CanShareVideo);
            }
        }

        /// <summary>
        /// Runs detached from UpdateFromStates, in parallel with StartLoopbackRecording, which also
        /// waits one second after enabling loopback.
        /// </summary>
        private async Task StartShareAudio()
        {
            await Task.Delay(1000);
            lock (_engineLock)
            {
                // Sharing may have been stopped during the delay.
                if (!CanShareAudio) return;
                _agoraEngine.MuteLocalAudioStream(false);
                OnShareAudioStateChangeCalledEvent?.Invoke(CanShareAudio);
            }
        }

        private void StopShareAudio()
        {
            lock (_engineLock)
            {
                _agoraEngine.MuteLocalAudioStream(true);
                OnShareAudioStateChangeCalledEvent?.Invoke(CanShareAudio);
            }
        }

        private void EnableLoopbackRecordingPlatformDependent(bool isEnabled, string deviceName)
        {
            lock (_engineLock)
            {
                // Set on every call, whether enabling or disabling.
                _isLoopbackEnabledForTheFirstTime = true;

                // The device name below is recorded even when this call fails, so
                // IsLoopbackEnabled follows the request rather than the result. The result is only
                // logged.
                int result = _agoraEngine.EnableLoopbackRecording(isEnabled, deviceName);

                if (isEnabled)
                {
                    _activeLoopbackDeviceName = deviceName;
                }
                else
                {
                    _activeLoopbackDeviceName = string.Empty;
                }

                LogEnablingLoopbackRecording(isEnabled, deviceName, result);
            }
        }

        private void LogEnablingLoopbackRecording(bool isEnabled, string deviceName, int result)
        {
            string log = isEnabled ? "Enable loopback recording" : "Disable loopback recording";
            // Zero is logged as success. Any other code is logged as a warning that includes the
            // code.
            if (result == 0)
            {
                Debug.Log($"{log} for device \"{deviceName}\" result {result} (OK)");
            }
            else
            {
                Debug.LogWarning($"{log} for device \"{deviceName}\" result {result} (Failed)");
            }
        }

        #region Server calls
        /// <summary>
        /// Shape of a channel-data JSON response. all_users lists the broadcasters followed by the
        /// audience. Example: broadcasters [1, 2] and audience [5] give [1, 2, 5].
        /// </summary>
        private class ChannelDataResponse
        {
            public bool success;
            public Data data;

            public class Data
            {
                public bool channel_exist;
                public int mode;
                public uint[] broadcasters;
                public uint[] audience;
                public int audience_total;

                public uint[] all_users => broadcasters.Concat(audience).ToArray();
            }
        }
        #endregion

        /// <summary>
        /// Combined by CanShareVideo and CanShareAudio. Connected follows the multiplayer
        /// connection and CapturingScreen follows screen capture. The other two follow the
        /// mute/unmute calls and user data.
        /// </summary>
        public enum SharingState
        {
            Connected = 0,
            CapturingScreen,
            SharingVideo,
            SharingAudio
        }
    }
}
