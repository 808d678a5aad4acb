// Stands in for the SDK's token builder: a token carries the app id, channel, uid, role and
// expiry times, signed with HMAC-SHA256 keyed by the app certificate. The Agora stand-in's
// engine checks it on JoinChannel.
using System;
using System.Security.Cryptography;
using System.Text;

namespace AgoraIO.Media
{
    public static class RtcTokenBuilder2
    {
        public enum Role
        {
            ROLE_PUBLISHER = 1
        }

        /// <summary>
        /// The expiry times are seconds from now.
        /// </summary>
        public static string buildTokenWithUid(string appId, string appCertificate, string channelName, uint uid, Role role, uint tokenExpire, uint privilegeExpire)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            string payload = string.Join("\n", appId, channelName, uid, (int)role, now + tokenExpire, now + privilegeExpire);
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(payload + "\n" + Sign(appCertificate, payload)));
        }

        /// <summary>
        /// True for an unexpired token for this app id, channel and uid (a token for uid 0 fits
        /// any); its signature is checked only when the certificate is known.
        /// </summary>
        internal static bool IsValid(string token, string appId, string channelName, uint uid, string appCertificate)
        {
            try
            {
                string[] parts = Encoding.UTF8.GetString(Convert.FromBase64String(token)).Split('\n');
                long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                return parts.Length == 7 && parts[0] == appId && parts[1] == channelName
                    && (parts[2] == "0" || parts[2] == uid.ToString())
                    && long.Parse(parts[4]) > now && long.Parse(parts[5]) > now
                    && (string.IsNullOrEmpty(appCertificate) || parts[6] == Sign(appCertificate, string.Join("\n", parts, 0, 6)));
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Sign(string appCertificate, string payload)
        {
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(appCertificate ?? "")))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
            }
        }
    }
}
