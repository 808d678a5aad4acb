/*
 * Builds an in-memory view of one user's Firestore profile document and repairs it. Any field that
 * is absent, or for the two Agora ids not parseable as uint, gets a default value, and the
 * completed set is uploaded back through the Firestore service. When the snapshot is null, missing
 * or has no data, a full default set is uploaded instead. IsValid is true only when every field
 * was read from the document. ToDictionary yields the same thirteen keys the constructor reads.
 */
using System;
using System.Collections.Generic;
using Atils.Runtime.Extensions;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.Utils.Extensions;
using Firebase.Firestore;
using Debug = UnityEngine.Debug;

namespace Prirarix.Runtime.FirebaseCore
{
    public class UserData
    {
        private FirebaseAuthService _firebaseAuthService;
        private FirebaseFirestoreService _firebaseFirestoreService;
        private AvatarCollectionConfig _avatarCollectionConfig;

        public string Email { get; set; }
        public string Nickname { get; set; }
        public string AvatarKey { get; set; }
        public string Avatars { get; set; }
        public string RoomName { get; set; }
        public string RoomVersion { get; set; }
        public uint AgoraStreamerUserId { get; set; }
        public uint AgoraReceiverUserId { get; set; }
        public string SharingScreenIp { get; set; }
        public bool IsSharingVideo { get; set; }
        public bool IsSharingAudio { get; set; }
        public bool IsOnBigScreen { get; set; }
        public bool IsDuplicateAudio { get; set; }
        
        /// <summary>
        /// False whenever any default was generated. In the missing-document case the properties
        /// keep their type defaults, not the generated values.
        /// </summary>
        public bool IsValid { get; private set; }
        
        public UserData(DocumentSnapshot snapshot, FirebaseAuthService firebaseAuthService, FirebaseFirestoreService firebaseFirestoreService, AvatarCollectionConfig avatarCollectionConfig)
        {
            _firebaseAuthService = firebaseAuthService;
            _firebaseFirestoreService = firebaseFirestoreService;
            _avatarCollectionConfig = avatarCollectionConfig;

            // Exists is false when the document has not been created yet; the defaults are then
            // uploaded but not copied into this instance.
            if (snapshot == null || !snapshot.Exists)
            {
                Debug.LogWarning("Snapshot is null. Now generating default user data and uploading into Firestore");
                GenerateDefaultUserData();
                IsValid = false;
                return;
            }
            
            Dictionary<string, object> dictionaryData = snapshot.ToDictionary();

            if (dictionaryData == null)
            {
                Debug.LogWarning("Snapshot dictionary data is null. Now generating default user data and uploading into Firestore");
                GenerateDefaultUserData();
                IsValid = false;
                return;
            }

            // Each Generate call runs only when its key is missing and always sets this to true,
            // while a present key leaves it untouched. Once any field is missing, the flag stays
            // true to the end.
            bool generateNewData = false;

            Email = dictionaryData.TryGetValue("email", out var email)
                ? email.ToString()
                : GenerateDefaultEmail(out generateNewData);

            Nickname = dictionaryData.TryGetValue("nickname", out var nickname)
                ? nickname.ToString()
                : GenerateDefaultNickname(out generateNewData);

            AvatarKey = dictionaryData.TryGetValue("avatarKey", out var avatarKey)
                ? avatarKey.ToString()
                : GenerateDefaultAvatarKey(out generateNewData);

            Avatars = dictionaryData.TryGetValue("avatars", out var avatars)
                ? avatars.ToString()
                : GenerateDefaultAvatars(out generateNewData);
            
            RoomName = dictionaryData.TryGetValue("roomName", out var roomName)
                ? roomName.ToString()
                : GenerateDefaultRoomName(out generateNewData);
            
            RoomVersion = dictionaryData.TryGetValue("roomVersion", out var roomVersion)
                ? roomVersion.ToString()
                : GenerateDefaultRoomVersion(out generateNewData);

            // The stored number is read through its string form, so a Firestore integer 12345
            // becomes "12345" and parses to 12345. A negative or non-numeric value fails the
            // parse, becomes 0 and marks the data for re-upload.
            AgoraStreamerUserId = dictionaryData.TryGetValue("agoraStreamerUserId", out var agoraStreamerUserId) && uint.TryParse(agoraStreamerUserId.ToString(), out var parsedStreamerUserId)
                ? parsedStreamerUserId
                : GenerateDefaultAgoraStreamerUserId(out generateNewData);
            
            AgoraReceiverUserId = dictionaryData.TryGetValue("agoraReceiverUserId", out var agoraReceiverUserId) && uint.TryParse(agoraReceiverUserId.ToString(), out var parsedReceiverUserId)
                ? parsedReceiverUserId
                : GenerateDefaultAgoraReceiverUserId(out generateNewData);
            
            SharingScreenIp = dictionaryData.TryGetValue("sharingScreenIp", out var sharingScreenIp)
                ? sharingScreenIp.ToString()
                : GenerateDefaultSharingScreenIp(out generateNewData);
            
            // The stored value is unboxed with a direct cast, so it must be a Firestore boolean.
            IsSharingVideo = dictionaryData.TryGetValue("isSharingVideo", out var isSharingVideo)
                ? (bool)isSharingVideo
                : GenerateDefaultIsSharingVideo(out generateNewData);

            IsSharingAudio = dictionaryData.TryGetValue("isSharingAudio", out var isSharingAudio)
                ? (bool)isSharingAudio
                : GenerateDefaultIsSharingAudio(out generateNewData);
            
            IsOnBigScreen = dictionaryData.TryGetValue("isOnBigScreen", out var isOnBigScreen)
                ? (bool)isOnBigScreen
                : GenerateDefaultIsOnBigScreen(out generateNewData);
            
            IsDuplicateAudio = dictionaryData.TryGetValue("isDuplicateAudio", out var isDuplicateAudio)
                ? (bool)isDuplicateAudio
                : GenerateDefaultIsDuplicateAudio(out generateNewData);

            IsValid = !generateNewData;

            if (generateNewData)
            {
                Debug.Log("New fields generated. Uploading data to Firebase");
                // The upload is not awaited; the constructor returns before it completes.
                firebaseFirestoreService.UploadUserData(ToDictionary()).Except();
            }
        }

        /// <summary>
        /// Clears only the room and streaming fields, leaving email, nickname, avatars and the
        /// sharing and duplicate-audio flags. Only this object changes; nothing is uploaded here.
        /// </summary>
        public void ResetMultiplayerValues()
        {
            RoomName = string.Empty;
            RoomVersion = string.Empty;
            IsOnBigScreen = false;
            AgoraReceiverUserId = 0;
            AgoraStreamerUserId = 0;
            SharingScreenIp = string.Empty;
        }
        
        /// <summary>
        /// Clears the fields tied to the given Agora id and reports whether it matched. The
        /// streamer id is checked first, so if both ids equal agoraId, say 7, only the streamer id,
        /// screen IP and big-screen flag reset and the receiver id stays 7. Passing 0 matches any
        /// id already cleared.
        /// </summary>
        public bool ResetStreamingValues(uint agoraId)
        {
            if (AgoraStreamerUserId == agoraId)
            {
                AgoraStreamerUserId = 0;
                SharingScreenIp = string.Empty;
                IsOnBigScreen = false;
                return true;
            }
            
            if (AgoraReceiverUserId == agoraId)
            {
                AgoraReceiverUserId = 0;
                IsOnBigScreen = false;
                return true;
            }

            return false;
        }
        
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>()
            {
                {"email", Email},
                {"nickname", Nickname},
                {"avatarKey", AvatarKey},
                {"avatars", Avatars},
                {"roomName", RoomName},
                {"roomVersion", RoomVersion},
                {"agoraStreamerUserId", AgoraStreamerUserId},
                {"agoraReceiverUserId", AgoraReceiverUserId},
                {"sharingScreenIp", SharingScreenIp},
                {"isSharingVideo", IsSharingVideo},
                {"isSharingAudio", IsSharingAudio},
                {"isOnBigScreen", IsOnBigScreen},
                {"isDuplicateAudio", IsDuplicateAudio}
            };
        }

        /// <summary>
        /// Uses the same generators as the constructor, discards their flags and uploads the result
        /// without awaiting.
        /// </summary>
        private void GenerateDefaultUserData()
        {
            Dictionary<string, object> defaultValues = new Dictionary<string, object>
            {
                {"email", GenerateDefaultEmail(out _)},
                {"nickname", GenerateDefaultNickname(out _)},
                {"avatarKey", GenerateDefaultAvatarKey(out _)},
                {"avatars", GenerateDefaultAvatars(out _)},
                {"roomName", GenerateDefaultRoomName(out _)},
                {"roomVersion", GenerateDefaultRoomVersion(out _)},
                {"agoraStreamerUserId", GenerateDefaultAgoraStreamerUserId(out _)},
                {"agoraReceiverUserId", GenerateDefaultAgoraReceiverUserId(out _)},
                {"sharingScreenIp", GenerateDefaultSharingScreenIp(out _)},
                {"isSharingVideo", GenerateDefaultIsSharingVideo(out _)},
                {"isSharingAudio", GenerateDefaultIsSharingAudio(out _)},
                {"isOnBigScreen", GenerateDefaultIsOnBigScreen(out _)},
                {"isDuplicateAudio", GenerateDefaultIsDuplicateAudio(out _)}
            };

            _firebaseFirestoreService.UploadUserData(defaultValues).Except();
        }
        
        private string GenerateDefaultEmail(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return _firebaseAuthService.User.Email;
        }
        
        /// <summary>
        /// Random.Next excludes its upper bound, so the number always has eight digits, as in
        /// "Player 48213907", which is 15 characters and within the 16 of NICKNAME_LENGTH_MAX.
        /// </summary>
        private string GenerateDefaultNickname(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            Random random = new Random();
            return $"Player {random.Next(10000000, 100000000)}".SubstringSafely(UserDataLimits.NICKNAME_LENGTH_MAX);
        }

        /// <summary>
        /// Public wrapper that returns a fresh random avatar key without touching any missing-field
        /// flag.
        /// </summary>
        public string GenerateDefaultAvatarKey()
        {
            return GenerateDefaultAvatarKey(out _);
        }

        private string GenerateDefaultAvatarKey(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            // Returns an empty string when the avatar config yields no avatar.
            return _avatarCollectionConfig.TryGetRandomAvatarConfig(out var avatarConfig) ? avatarConfig.Key : String.Empty;
        }
        
        private string GenerateDefaultAvatars(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return String.Empty;
        }

        private string GenerateDefaultRoomName(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return String.Empty;
        }

        private string GenerateDefaultRoomVersion(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return String.Empty;
        }
        
        private uint GenerateDefaultAgoraStreamerUserId(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return 0;
        }
        
        private uint GenerateDefaultAgoraReceiverUserId(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return 0;
        }

        private string GenerateDefaultSharingScreenIp(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return String.Empty;
        }

        /// <summary>
        /// Video sharing, audio sharing and duplicate audio default to on; the big-screen default
        /// below is off.
        /// </summary>
        private bool GenerateDefaultIsSharingVideo(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return true;
        }

        private bool GenerateDefaultIsSharingAudio(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return true;
        }

        private bool GenerateDefaultIsOnBigScreen(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return false;
        }

        private bool GenerateDefaultIsDuplicateAudio(out bool isNewDataGenerated)
        {
            isNewDataGenerated = true;
            return true;
        }
    }
}
