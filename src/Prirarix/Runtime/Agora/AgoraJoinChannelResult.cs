/*
 * Wraps the integer code returned by joining an Agora channel and maps it to an
 * AgoraShutdownReason. Ok is true only for code 0.
 */
namespace Prirarix.Runtime.Agora
{
    public class AgoraJoinChannelResult
    {
        public AgoraShutdownReason ShutdownReason => GetShutdownReason();
        public bool Ok => ShutdownReason == AgoraShutdownReason.Ok;

        private int _shutdownReason;

        public AgoraJoinChannelResult(int shutdownReason)
        {
            _shutdownReason = shutdownReason;
        }

        private AgoraShutdownReason GetShutdownReason()
        {
            // Recomputed on every read of ShutdownReason or Ok. Example: -17 gives
            // JoinChannelRequestRejected, so Ok is false. An unlisted code such as -5 gives
            // Unknown.
            return _shutdownReason switch
            {
                0 => AgoraShutdownReason.Ok,
                -2 => AgoraShutdownReason.InvalidParameter,
                -3 => AgoraShutdownReason.IRtcEngineInitializeFail,
                -7 => AgoraShutdownReason.IRtcEngineNotInitialized,
                -8 => AgoraShutdownReason.IRtcEngineInternalStateWrong,
                -17 => AgoraShutdownReason.JoinChannelRequestRejected,
                -102 => AgoraShutdownReason.InvalidChannelName,
                -121 => AgoraShutdownReason.InvalidUserId,
                _ => AgoraShutdownReason.Unknown
            };
        }
    }
}
