/*
 * Shutdown reasons with explicit values from 0 to 8. Ok is 1, so 0 means an unknown cause rather
 * than success.
 */
namespace Prirarix.Runtime.Agora
{
  public enum AgoraShutdownReason
  {
    Unknown = 0,
    Ok = 1,
    InvalidParameter = 2,
    IRtcEngineInitializeFail = 3,
    IRtcEngineNotInitialized = 4,
    IRtcEngineInternalStateWrong = 5,
    JoinChannelRequestRejected = 6,
    InvalidChannelName = 7,
    InvalidUserId = 8,
  }
}
