/*
 * Serializable value holding a user's Firebase id, Agora id and last heartbeat string, with
 * equality and hashing over all three fields.
 */
using System;
using UnityEngine;

namespace Prirarix.Runtime.FirebaseCore
{
    [Serializable]
    public class UserPresenceData : IEquatable<UserPresenceData>
    {
        [SerializeField] private string _firebaseId;
        [SerializeField] private uint _agoraId;
        [SerializeField] private string _lastLocalHeartbeat;

        public string FirebaseId => _firebaseId;
        public uint AgoraId => _agoraId;
        public string LastLocalHeartbeat => _lastLocalHeartbeat;

        /// <summary>
        /// Yields "_lastLocalHeartbeat", the name under which Unity serializes the heartbeat field.
        /// </summary>
        public static string LastLocalHeartbeatName => nameof(_lastLocalHeartbeat);
        
        /// <summary>
        /// The heartbeat is not set here and stays null until deserialization fills it.
        /// </summary>
        public UserPresenceData(string firebaseId, uint agoraId)
        {
            _firebaseId = firebaseId;
            _agoraId = agoraId;
        }
        
        public override int GetHashCode()
        {
            return HashCode.Combine(FirebaseId, AgoraId, LastLocalHeartbeat);
        }

        public bool Equals(UserPresenceData other)
        {
            return other != null && FirebaseId == other.FirebaseId && AgoraId == other.AgoraId && LastLocalHeartbeat == other.LastLocalHeartbeat;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as UserPresenceData);
        }

        /// <summary>
        /// The reference check handles two nulls; a single null side returns false before Equals
        /// runs.
        /// </summary>
        public static bool operator ==(UserPresenceData left, UserPresenceData right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }
            
            if (left is null || right is null)
            {
                return false;
            }
            
            return left.Equals(right);
        }
        
        public static bool operator !=(UserPresenceData left, UserPresenceData right)
        {
            return !(left == right);
        }
    }
}
