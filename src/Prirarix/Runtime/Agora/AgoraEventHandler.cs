/*
 * Receives the Agora engine callbacks for the engine that AgoraManager initializes. Most callbacks
 * only log their arguments. Two callbacks act. A successful channel join writes this connection's
 * local uid to the Firebase database. A connection state of failed disconnects the multiplayer
 * connection. Dependencies arrive through Zenject field injection, so they are set only when the
 * handler is built by the container, as AgoraManager receives it.
 */
using Agora.Rtc;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Utils;
using Zenject;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Utils.Extensions;
using Prirarix.Runtime.FMETP;

namespace Prirarix.Runtime.Agora
{
    public class AgoraEventHandler : IRtcEngineEventHandler
    {
        [Inject] private MultiplayerConnection _multiplayerConnection;
        [Inject] private FirebaseDatabaseService _firebaseDatabaseService;
        [Inject] private AgoraManager _agoraManager;

        public override void OnUserJoined(RtcConnection connection, uint remoteUid, int elapsed)
        {
            LogSystem.Log($"On user joined: uid {remoteUid}, elapsed {elapsed}");
        }

        public override void OnUserOffline(RtcConnection connection, uint uid, USER_OFFLINE_REASON_TYPE reason)
        {
            LogSystem.Log($"On user offline: uid {uid}, reason {reason}");
        }

        public override void OnUserMuteVideo(RtcConnection connection, uint remoteUid, bool muted)
        {
            LogSystem.Log($"On user mute video: uid {remoteUid}, muted {muted}");
        }

        public override void OnUserMuteAudio(RtcConnection connection, uint remoteUid, bool muted)
        {
            LogSystem.Log($"On user mute audio: uid {remoteUid}, muted {muted}");
        }

        public override void OnJoinChannelSuccess(RtcConnection connection, int elapsed)
        {
            LogSystem.Log($"On join channel success: channelId {connection.channelId}, localUid {connection.localUid}");
            // The uid is read from the connection because AgoraManager.Connect joins with uid 0.
            // The write is started but not awaited, since this callback returns void.
            _firebaseDatabaseService.SetAgoraUserId(connection.localUid).Except();
        }

        public override void OnLeaveChannel(RtcConnection connection, RtcStats stats)
        {
            LogSystem.Log($"On leave channel: channelId {connection.channelId}, localUid {connection.localUid}");
        }

        public override void OnClientRoleChanged(RtcConnection connection, CLIENT_ROLE_TYPE oldRole, CLIENT_ROLE_TYPE newRole, ClientRoleOptions newRoleOptions)
        {
            LogSystem.Log($"On client role changed: oldRole {oldRole}, newRole {newRole}");
        }

        public override void OnConnectionStateChanged(RtcConnection connection, CONNECTION_STATE_TYPE state, CONNECTION_CHANGED_REASON_TYPE reason)
        {
            LogSystem.Log($"On connection state changed: state {state}, reason {reason}");

            // Only the failed state triggers an action. Connecting, reconnecting, disconnected and
            // connected are just logged.
            if (state == CONNECTION_STATE_TYPE.CONNECTION_STATE_FAILED)
            {
                _multiplayerConnection.Disconnect();
            }
        }

        public override void OnVideoPublishStateChanged(VIDEO_SOURCE_TYPE source, string channel, STREAM_PUBLISH_STATE oldState, STREAM_PUBLISH_STATE newState, int elapseSinceLastState)
        {
            LogSystem.Log($"On video publish state changed: oldState {oldState}, newState {newState}");
        }
    }
}
