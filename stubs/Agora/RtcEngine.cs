// Stands in for the Agora RTC engine: a plain local stand-in of the screen-sharing service and of
// the machine's screens and audio devices (from settings). Callbacks are posted to the
// synchronization context the engine was initialized on.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using AgoraIO.Media;
using static Agora.Rtc.CONNECTION_CHANGED_REASON_TYPE;
using static Agora.Rtc.CONNECTION_STATE_TYPE;
using static Agora.Rtc.ScreenCaptureSourceType;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Prirarix.Tests")]

namespace Agora.Rtc
{
    public sealed class RtcEngine : IRtcEngine, IAudioDeviceManager
    {
        /// <summary>
        /// The source being captured, read by VideoSurface; null while nothing is.
        /// </summary>
        internal static ScreenCaptureSourceInfo Captured;

        private SynchronizationContext _context = new SynchronizationContext();
        private IRtcEngineEventHandler _handler;
        private string _appId;
        private volatile CONNECTION_STATE_TYPE _state = CONNECTION_STATE_DISCONNECTED;
        private RtcConnection _connection;
        private int _join;

        public static IRtcEngine CreateAgoraRtcEngine()
        {
            return new RtcEngine();
        }

        public int Initialize(RtcEngineContext context)
        {
            _context = SynchronizationContext.Current ?? _context;
            _appId = context.appId;
            return string.IsNullOrEmpty(_appId) ? -2 : 0;
        }

        public int InitEventHandler(IRtcEngineEventHandler engineEventHandler)
        {
            _context = SynchronizationContext.Current ?? _context;
            _handler = engineEventHandler;
            return 0;
        }

        /// <summary>
        /// These return 0 and change nothing in this stub, while Agora's engine applies the encoder
        /// settings, audio profile, client role and module switches they name.
        /// </summary>
        public int SetVideoEncoderConfiguration(VideoEncoderConfiguration config) => 0;
        public int SetAudioProfile(AUDIO_PROFILE_TYPE profile) => 0;
        public int SetClientRole(CLIENT_ROLE_TYPE role) => 0;
        public int EnableSoundPositionIndication(bool enabled) => 0;
        public int EnableVideo() => 0;
        public int DisableVideo() => 0;
        public int EnableAudio() => 0;
        public int DisableAudio() => 0;
        public int MuteAllRemoteVideoStreams(bool mute) => Mute("video", mute);
        public int MuteAllRemoteAudioStreams(bool mute) => Mute("audio", mute);
        public int MuteRemoteVideoStream(uint uid, bool mute) => Mute("video " + uid, mute);
        public int MuteRemoteAudioStream(uint uid, bool mute) => Mute("audio " + uid, mute);

        /// <summary>
        /// The remote streams this client no longer receives: "video", "audio" (all of a kind) or
        /// "video UID", "audio UID".
        /// </summary>
        internal readonly HashSet<string> MutedRemoteStreams = new HashSet<string>();

        private int Mute(string stream, bool mute)
        {
            if (mute) MutedRemoteStreams.Add(stream);
            else MutedRemoteStreams.Remove(stream);
            return 0;
        }
        /// <summary>
        /// These return 0 and record nothing, unlike Agora, where muting stops publishing the local
        /// stream; only remote mutes are tracked in this stub.
        /// </summary>
        public int MuteLocalVideoStream(bool mute) => 0;
        public int MuteLocalAudioStream(bool mute) => 0;

        public IAudioDeviceManager GetAudioDeviceManager() => this;

        public DeviceInfo[] EnumeratePlaybackDevices() => Devices("PRIRARIX_PLAYBACK_DEVICES", "Built-in Speakers,PrirarixAudio,Headphones");
        public DeviceInfo[] EnumerateRecordingDevices() => Devices("PRIRARIX_RECORDING_DEVICES", "Built-in Microphone,PrirarixAudio");

        /// <summary>
        /// Screens (display ids from 1) come before windows (ids from 100).
        /// </summary>
        public ScreenCaptureSourceInfo[] GetScreenCaptureSources(SIZE thumbSize, SIZE iconSize, bool includeScreen)
        {
            // thumbSize and iconSize are ignored and no thumbnails or icons are made, unlike
            // Agora.
            return Sources("PRIRARIX_SCREENS", "Screen 1,Screen 2", ScreenCaptureSourceType_Screen, 1).Where(x => includeScreen)
                .Concat(Sources("PRIRARIX_WINDOWS", "Prirarix", ScreenCaptureSourceType_Window, 100)).ToArray();
        }

        /// <summary>
        /// regionRect and captureParams are ignored here, unlike Agora, which captures that region
        /// at the given dimensions and frame rate.
        /// </summary>
        public int StartScreenCaptureByDisplayId(uint displayId, Rectangle regionRect, ScreenCaptureParameters captureParams)
        {
            return StartScreenCapture(ScreenCaptureSourceType_Screen, displayId);
        }

        public int StartScreenCaptureByWindowId(ulong windowId, Rectangle regionRect, ScreenCaptureParameters captureParams)
        {
            return StartScreenCapture(ScreenCaptureSourceType_Window, windowId);
        }

        /// <summary>
        /// PRIRARIX_SCREEN_CAPTURE=0 refuses, as a system without the screen-recording permission does.
        /// </summary>
        private int StartScreenCapture(ScreenCaptureSourceType type, ulong id)
        {
            if (Environment.GetEnvironmentVariable("PRIRARIX_SCREEN_CAPTURE") == "0")
                return -1;
            ScreenCaptureSourceInfo source = GetScreenCaptureSources(null, null, true).FirstOrDefault(x => x.type == type && x.sourceId == id);
            if (source == null)
                return -2;
            Captured = source;
            return 0;
        }

        public int StopScreenCapture()
        {
            Captured = null;
            return 0;
        }

        /// <summary>
        /// Only a present playback device can be recorded; an empty name means the default one.
        /// </summary>
        public int EnableLoopbackRecording(bool enabled, string deviceName)
        {
            return !enabled || string.IsNullOrEmpty(deviceName) || EnumeratePlaybackDevices().Any(x => x.deviceName == deviceName) ? 0 : -2;
        }

        public CONNECTION_STATE_TYPE GetConnectionState() => _state;

        /// <summary>
        /// A token that does not fit fails the connection a frame later. PRIRARIX_AGORA_CERTIFICATE
        /// is the certificate the service holds for the app; empty skips the signature check.
        /// </summary>
        public int JoinChannel(string token, string channelId, uint uid, ChannelMediaOptions options)
        {
            if (string.IsNullOrEmpty(_appId))
                return -7;
            if (channelId == null || !Regex.IsMatch(channelId, @"^[A-Za-z0-9 !#$%&()+\-:;<=.>?@\[\]^_{}|~,]{1,64}$"))
                return -102;
            if (_state != CONNECTION_STATE_DISCONNECTED && _state != CONNECTION_STATE_FAILED)
                return -17;

            bool isValid = RtcTokenBuilder2.IsValid(token, _appId, channelId, uid, Environment.GetEnvironmentVariable("PRIRARIX_AGORA_CERTIFICATE"));
            RtcConnection connection = new RtcConnection { channelId = channelId, localUid = uid != 0 ? uid : (uint)new Random().Next(1, int.MaxValue) };
            int join = ++_join, start = Environment.TickCount;
            _connection = connection;
            SetState(CONNECTION_STATE_CONNECTING, CONNECTION_CHANGED_CONNECTING);
            _context.Post(_ =>
            {
                if (join != _join)
                    return;
                if (!isValid)
                {
                    SetState(CONNECTION_STATE_FAILED, CONNECTION_CHANGED_INVALID_TOKEN);
                    return;
                }
                SetState(CONNECTION_STATE_CONNECTED, CONNECTION_CHANGED_JOIN_SUCCESS);
                int elapsed = Environment.TickCount - start;
                Raise(x => x.OnJoinChannelSuccess(connection, elapsed));
            }, null);
            return 0;
        }

        public int LeaveChannel()
        {
            if (_state == CONNECTION_STATE_DISCONNECTED)
                return 0;
            _join++;
            RtcConnection connection = _connection;
            SetState(CONNECTION_STATE_DISCONNECTED, CONNECTION_CHANGED_LEAVE_CHANNEL);
            // OnLeaveChannel gets an empty RtcStats, where Agora reports the call's statistics.
            Raise(x => x.OnLeaveChannel(connection, new RtcStats()));
            return 0;
        }

        public void Dispose(bool sync)
        {
            _handler = null;
            _appId = null;
            _join++;
            _state = CONNECTION_STATE_DISCONNECTED;
            Captured = null;
        }

        private void SetState(CONNECTION_STATE_TYPE state, CONNECTION_CHANGED_REASON_TYPE reason)
        {
            _state = state;
            RtcConnection connection = _connection;
            Raise(x => x.OnConnectionStateChanged(connection, state, reason));
        }

        /// <summary>
        /// Calls the handler set when the callback runs.
        /// </summary>
        private void Raise(Action<IRtcEngineEventHandler> callback)
        {
            _context.Post(_ => { if (_handler != null) callback(_handler); }, null);
        }

        /// <summary>
        /// A comma-separated setting; an empty one means none.
        /// </summary>
        private static string[] Setting(string name, string defaultValue)
        {
            return (Environment.GetEnvironmentVariable(name) ?? defaultValue).Split(',').Select(x => x.Trim()).Where(x => x != "").ToArray();
        }

        private static DeviceInfo[] Devices(string setting, string defaultValue)
        {
            return Setting(setting, defaultValue).Select(x => new DeviceInfo { deviceName = x }).ToArray();
        }

        private static IEnumerable<ScreenCaptureSourceInfo> Sources(string setting, string defaultValue, ScreenCaptureSourceType type, int firstId)
        {
            return Setting(setting, defaultValue).Select((x, i) => new ScreenCaptureSourceInfo { type = type, sourceId = (ulong)(firstId + i), sourceName = x });
        }
    }
}
