/*
 * Length and count limits for user profile and login fields, exposed as expression-bodied
 * properties that return fixed values.
 */
namespace Prirarix.Runtime.FirebaseCore
{
    public static class UserDataLimits
    {
        public static int NICKNAME_LENGTH_MAX => 16;
        public static int AVATAR_KEY_LENGTH_MAX => 32;
        public static int SHARING_SCREEN_IP_LENGTH_MAX => 64;
        public static int AVATARS_MAX => 18;

        public static int PASSWORD_LENGTH_MIN => 8;
        public static int PASSWORD_LENGTH_MAX => 1024;
        public static int ROOM_NAME_LENGTH_MAX => 32;
    }
}
