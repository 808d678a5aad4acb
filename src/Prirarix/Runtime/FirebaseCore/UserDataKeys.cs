/*
 * String keys for user data, grouped as profile fields, room fields, and screen and audio sharing
 * state. Code refers to each key through its constant, so changing a value, not the constant's
 * name, changes the key text everywhere it is used.
 */
namespace Prirarix.Runtime.FirebaseCore
{
  public static class UserDataKeys
  {
    // User Info Keys
    public const string EMAIL = "email";
    public const string NICKNAME = "nickname";
    public const string AVATAR_KEY = "avatarKey";
    
    // Room Data Keys
    public const string AVATARS = "avatars";
    public const string ROOM_NAME = "roomName";
    public const string ROOM_VERSION = "roomVersion";
    
    // Sharing Data Keys
    public const string AGORA_STREAMER_USER_ID = "agoraStreamerUserId";
    public const string AGORA_RECEIVER_USER_ID = "agoraReceiverUserId";
    public const string SHARING_SCREEN_IP = "sharingScreenIp";
    public const string IS_SHARING_VIDEO = "isSharingVideo";
    public const string IS_SHARING_AUDIO = "isSharingAudio";
    public const string IS_ON_BIG_SCREEN = "isOnBigScreen";
    public const string IS_DUPLICATE_AUDIO = "isDuplicateAudio";
    public const string SHARING_SCREEN_DEVICE_NAME = "sharingScreenDeviceName";
    public const string SHARING_AUDIO_DEVICE_NAME = "sharingAudioDeviceName";
    public const string LAST_QUIT_TIME = "lastQuitTime";
  }
}
