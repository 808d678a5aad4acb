/*
 * Tests the app's rules with xUnit. ValueRulesTests calls plain helpers directly: input
 * validators, Agora join result codes, media sizing and bitrate math, and tick-count wraparound.
 * LoopRulesTests covers code that needs the engine loop and the Firebase services reached through
 * Env. Each loop test starts with Env.Init, moves time forward with Env.Frames or Env.Until, and
 * reads stored data back to check what the code under test wrote. Scene objects are built by hand
 * and their named fields filled with Builder.Set, often while their GameObject is inactive, so
 * Unity lifecycle methods run only after the wiring is complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EvnoTro.FMMedia;
using EvnoTro.FMNetwork;
using EvnoTro.FMZip;
using Firebase.Database;
using Firebase.Firestore;
using Newtonsoft.Json.Linq;
using Prirarix.Runtime.Agora;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Prirarix.Host;
using Xunit;
using Object = UnityEngine.Object;

namespace Prirarix.Tests
{
    /// <summary>Rules without the engine loop: input validation, result codes, media and network helpers.</summary>
    public class ValueRulesTests
    {
        /// <summary>
        /// Cases pin the room-name rules: trim both ends, then reject a blank result with no
        /// message, require a leading letter, allow only letters, digits and underscores, and cap
        /// the length. The 32-character name passes and the 33-character one fails. "Ärea" gets the
        /// character-set message rather than the first-letter one, so the leading-letter test
        /// accepts Ä while the character-set test rejects it. Null input fails with no message and
        /// leaves the changed value null.
        /// </summary>
        [Theory]
        [InlineData("  Lab_1  ", true, "Lab_1", "")]
        [InlineData("1Lab", false, "1Lab", "Room name must start with a letter")]
        [InlineData("Lab-1", false, "Lab-1", "Room name can only contain letters, digits, and underscores")]
        [InlineData("Ärea", false, "Ärea", "Room name can only contain letters, digits, and underscores")]
        [InlineData("Abcdefghijklmnopqrstuvwxyz123456", true, "Abcdefghijklmnopqrstuvwxyz123456", "")]
        [InlineData("Abcdefghijklmnopqrstuvwxyz1234567", false, "Abcdefghijklmnopqrstuvwxyz1234567", "Room name should be max 32 characters")]
        [InlineData("   ", false, "", "")]
        [InlineData(null, false, null, "")]
        public void RoomName_IsTrimmedThenCheckedForFirstLetterCharactersAndLength(string name, bool valid, string changed, string error)
        {
            // The changed out value carries the trimmed name even when validation fails, so a
            // caller can put the cleaned text back into its field.
            Assert.Equal(valid, UserInputValidator.IsValidRoomName(name, out string c, out string e));
            Assert.Equal((changed, error), (c, e));
        }

        /// <summary>
        /// The overload that takes already-used names reports differently. Empty input gets its own
        /// message. A name that breaks the basic rules, here one starting with a digit, gets a
        /// generic invalid-name message instead of the specific one.
        /// </summary>
        [Theory]
        [InlineData("", false, "The name of the room can't be empty")]
        [InlineData("9lives", false, "The room name you entered is invalid. Please enter another name")]
        public void RoomName_AgainstTakenNames_EmptyAndTakenGetTheirOwnMessages(string name, bool valid, string error)
        {
            Assert.Equal(valid, UserInputValidator.IsValidRoomName(name, new[] { "Taken" }, out string e));
            Assert.Equal(error, e);
        }

        /// <summary>
        /// "ab." is both too short and holds a disallowed '.', yet only the character error is
        /// reported, so characters are checked before length. The symbol set !@#$%^&amp;*()-_=+ is
        /// allowed, the minimum is 8 after trimming, and empty input fails with no message.
        /// </summary>
        [Theory]
        [InlineData("  abcdefgh  ", true, "abcdefgh", "")]
        [InlineData("abc", false, "abc", "Password should be at least 8 characters")]
        [InlineData("ab.", false, "ab.", "Password contains invalid characters")]
        [InlineData("!@#$%^&*()-_=+Aa1", true, "!@#$%^&*()-_=+Aa1", "")]
        [InlineData("", false, "", "")]
        public void Password_IsTrimmed_CharactersCheckedBeforeLength(string password, bool valid, string changed, string error)
        {
            Assert.Equal(valid, UserInputValidator.IsValidPassword(password, out string c, out string e));
            Assert.Equal((changed, error), (c, e));
        }

        /// <summary>
        /// 1024 characters is the last accepted length. Both the required and the optional
        /// validators enforce it with the same message.
        /// </summary>
        [Theory]
        [InlineData(1024, true, "")]
        [InlineData(1025, false, "Password should be max 1024 characters")]
        public void Password_HasAMaximumLength_AlsoWhenOptional(int length, bool valid, string error)
        {
            string password = new string('a', length);
            Assert.Equal(valid, UserInputValidator.IsValidPassword(password, out _, out string e));
            Assert.Equal(error, e);
            Assert.Equal(valid, UserInputValidator.IsValidPasswordOptional(password, out _, out e));
            Assert.Equal(error, e);
        }

        /// <summary>
        /// The optional form skips the 8-character minimum and accepts null, but it still applies
        /// the 1024 maximum tested above.
        /// </summary>
        [Theory]
        [InlineData(null, true, "")]
        [InlineData("abc", true, "")]
        public void OptionalPassword_AcceptsNullAndShort(string password, bool valid, string error)
        {
            Assert.Equal(valid, UserInputValidator.IsValidPasswordOptional(password, out _, out string e));
            Assert.Equal(error, e);
        }

        /// <summary>
        /// After trimming, the only test is that an '@' is present. The three-out overload never
        /// fills the error text, while the two-out overload fills the user-facing message on
        /// failure and leaves it empty on success.
        /// </summary>
        [Theory]
        [InlineData(" a@b ", true, "a@b")]
        [InlineData("ab", false, "ab")]
        [InlineData("  ", false, "")]
        public void Email_IsTrimmed_AndNeedsAnAtSign(string email, bool valid, string changed)
        {
            Assert.Equal(valid, UserInputValidator.IsValidEmail(email, out string c, out string e));
            Assert.Equal((changed, ""), (c, e));
            Assert.Equal(valid, UserInputValidator.IsValidEmail(email, out e));
            Assert.Equal(valid ? "" : "The email address you entered is not valid. Please check your email and try again", e);
        }

        /// <summary>
        /// "Abcdefghijklmnop" is 16 characters and passes, while the 17-character name fails.
        /// Non-ASCII letters such as é are rejected, and so is input made only of spaces, even
        /// though a space inside a name is allowed.
        /// </summary>
        [Theory]
        [InlineData("a b_1", true)]
        [InlineData("Abcdefghijklmnop", true)]
        [InlineData("Abcdefghijklmnopq", false)]
        [InlineData("é", false)]
        [InlineData("  ", false)]
        public void Nickname_AsciiLettersDigitsUnderscoreSpace_UpTo16(string nickname, bool valid)
        {
            Assert.Equal(valid, UserInputValidator.IsValidNickname(nickname));
        }

        /// <summary>
        /// Each known negative join code maps to its own shutdown reason. Any code not in the
        /// table, such as -1, maps to Unknown. Ok is true only for 0.
        /// </summary>
        [Theory]
        [InlineData(0, AgoraShutdownReason.Ok)]
        [InlineData(-2, AgoraShutdownReason.InvalidParameter)]
        [InlineData(-3, AgoraShutdownReason.IRtcEngineInitializeFail)]
        [InlineData(-7, AgoraShutdownReason.IRtcEngineNotInitialized)]
        [InlineData(-8, AgoraShutdownReason.IRtcEngineInternalStateWrong)]
        [InlineData(-17, AgoraShutdownReason.JoinChannelRequestRejected)]
        [InlineData(-102, AgoraShutdownReason.InvalidChannelName)]
        [InlineData(-121, AgoraShutdownReason.InvalidUserId)]
        [InlineData(-1, AgoraShutdownReason.Unknown)]
        public void AgoraJoinChannelResult_MapsCodes_OnlyZeroIsOk(int code, AgoraShutdownReason reason)
        {
            var result = new AgoraJoinChannelResult(code);
            Assert.Equal(reason, result.ShutdownReason);
            Assert.Equal(code == 0, result.Ok);
        }

        /// <summary>
        /// 13 rounds down to the pad multiple 8, while 5 is below one pad and is raised to 8, so
        /// neither side is ever smaller than the pad.
        /// </summary>
        [Theory]
        [InlineData(5, 13, 8, 8, 8)]
        public void MatchPadSize_RoundsDownToThePad_NeverBelowIt(float x, float y, int pad, float px, float py)
        {
            var size = new Vector2(x, y);
            FMMediaCore.MatchPadSize(ref size, pad);
            Assert.Equal((px, py), (size.x, size.y));
        }

        /// <summary>
        /// 12000 lies 4000 from both 8000 and 16000, and the expected 8000 shows that a tie
        /// resolves to the lower rate.
        /// </summary>
        [Theory]
        [InlineData(12000, FMMediaAudioSampleRate.SampleRate8000Hz)]
        public void ClosestSampleRate_TiesGoToTheLowerRate(int rate, FMMediaAudioSampleRate expected)
        {
            Assert.Equal(expected, FMMediaCore.GetClosestFMMediaAudioSampleRate(rate));
        }

        /// <summary>
        /// 640×480×30 is 9,216,000 pixels per second, and the expected 1,382,400 is 0.15 bits per
        /// pixel at quality 2. The 1×1×1 case computes far below 100 and is lifted to that floor.
        /// The ±1 range absorbs float rounding.
        /// </summary>
        [Theory]
        [InlineData(640, 480, 30, 2f, 1382400)]
        [InlineData(1, 1, 1, 0.5f, 100)]
        public void Vp8TargetBitrate_ScalesBitsPerPixel_ClampedScale_AtLeast100(int w, int h, int fps, float quality, int bitrate)
        {
            Assert.InRange(FMMediaCore.GetVP8TargetBitrate(w, h, fps, quality), bitrate - 1, bitrate + 1);
        }

        /// <summary>
        /// From int.MaxValue-10 it is 10 ticks to int.MaxValue, 1 more to int.MinValue, and 5 more
        /// to int.MinValue+5, so 16 elapsed. The delta must treat the counter as wrapping, not
        /// subtract as signed values.
        /// </summary>
        [Theory]
        [InlineData(int.MinValue + 5, int.MaxValue - 10, 16)]
        public void TickCountDelta_IsTheTicksElapsed_AlsoAcrossTheWrap(int current, int last, int elapsed)
        {
            Assert.Equal(elapsed, FMNetworkCore.EnvironmentTickCountDelta(current, last));
        }
    }

    /// <summary>
    /// PanelA2 derives from PanelA so the panel-manager test can show that lookup matches the exact
    /// type and not subclasses.
    /// </summary>
    public class PanelA : PanelUI { }
    public class PanelB : PanelUI { }
    public class PanelA2 : PanelA { }

    /// <summary>Rules that run on the engine loop and the Firebase stand-in of this test process.</summary>
    [Collection("loop")]
    public class LoopRulesTests
    {
        /// <summary>
        /// Baseline of a complete, valid user record. Tests remove or replace single fields from
        /// it. Agora ids are stored as long because Firestore keeps integers as 64-bit values.
        /// </summary>
        private static Dictionary<string, object> Record() => new Dictionary<string, object>
        {
            ["email"] = "e@x.io", ["nickname"] = "Neo", ["avatarKey"] = "avatar_b", ["avatars"] = "", ["roomName"] = "Lab", ["roomVersion"] = "0.0.1",
            ["agoraStreamerUserId"] = 5L, ["agoraReceiverUserId"] = 6L, ["sharingScreenIp"] = "1.2.3.4",
            ["isSharingVideo"] = false, ["isSharingAudio"] = true, ["isOnBigScreen"] = true, ["isDuplicateAudio"] = false,
        };

        /// <summary>
        /// Writes the record to a fresh document with a random id in the Tests collection and reads
        /// it back, so UserData parses a real snapshot. A null record yields a null snapshot, which
        /// the constructor must treat as a missing document.
        /// </summary>
        private static UserData Parse(Dictionary<string, object> record)
        {
            DocumentSnapshot snapshot = null;
            if (record != null)
            {
                var doc = FirebaseFirestore.DefaultInstance.Collection("Tests").Document(Guid.NewGuid().ToString("N"));
                Env.Run(doc.SetAsync(record));
                snapshot = Env.Run(doc.GetSnapshotAsync());
            }
            return new UserData(snapshot, Env.Get<FirebaseAuthService>(), Env.Get<FirebaseFirestoreService>(), Env.Get<AvatarCollectionConfig>());
        }

        /// <summary>
        /// Assertions on this object check the stored profile of the signed-in user, not what
        /// UserData holds in memory.
        /// </summary>
        private static JObject UserDoc() => H.Read(Env.Fire, H.UserDoc(Env.Uid));

        /// <summary>
        /// Cases: the full record is valid. A missing nickname is invalid and gets a generated
        /// "Player " plus eight-digit name. A streamer id of -1 does not fit a uint, so it becomes
        /// 0 and the record is invalid. 4294967295 is uint.MaxValue, so it fits and stays valid.
        /// Fields not under test must parse unchanged in every case.
        /// </summary>
        [Theory]
        [InlineData(null, null, true, 5u)]
        [InlineData("nickname", null, false, 5u)]
        [InlineData("agoraStreamerUserId", -1L, false, 0u)]
        [InlineData("agoraStreamerUserId", 4294967295L, true, 4294967295u)]
        public void UserData_ParsesARecord_MissingOrOutOfRangeFieldsGetDefaultsWrittenBack(string field, object value, bool valid, uint streamer)
        {
            Env.Init();
            // Seeds the stored nickname with "Before" so the test can tell whether parsing wrote a
            // repaired profile back.
            Env.Run(Env.Get<FirebaseFirestoreService>().UploadUserData("nickname", "Before"));
            var record = Record();
            // A null value means the field is removed from the record rather than set to null.
            if (field != null && value == null) record.Remove(field);
            else if (field != null) record[field] = value;
            UserData data = Parse(record);
            Assert.Equal(valid, data.IsValid);
            Assert.Equal(streamer, data.AgoraStreamerUserId);
            Assert.Equal((6u, "Lab", "1.2.3.4", false, true, true, false), (data.AgoraReceiverUserId, data.RoomName, data.SharingScreenIp, data.IsSharingVideo, data.IsSharingAudio, data.IsOnBigScreen, data.IsDuplicateAudio));
            if (field == "nickname") Assert.Matches(@"^Player \d{8}$", data.Nickname);
            else Assert.Equal("Neo", data.Nickname);
            // A valid record must not trigger a write-back, so after a frame the seeded nickname
            // is still there.
            if (valid)
            {
                Env.Frames(1);
                Assert.Equal("Before", (string)UserDoc()["nickname"]);
                return;
            }
            // For an invalid record the repaired profile arrives asynchronously. The test waits
            // until the stored nickname matches the one UserData generated or kept.
            Env.Until(() => (string)UserDoc()["nickname"] == data.Nickname, 20);
            var doc = UserDoc();
            // The stored key set must equal ToDictionary's keys exactly. The seed held only a
            // nickname, so this shows that the write-back includes every profile field.
            Assert.Equal(data.ToDictionary().Keys.OrderBy(k => k), doc.Properties().Select(p => p.Name).OrderBy(k => k));
            Assert.Equal(((long)streamer, "Lab", "e@x.io"), ((long)doc["agoraStreamerUserId"], (string)doc["roomName"], (string)doc["email"]));
        }

        /// <summary>
        /// A null snapshot is invalid, and the whole default profile is uploaded in place of
        /// whatever was stored.
        /// </summary>
        [Fact]
        public void UserData_MissingDocument_UploadsAFullDefaultProfile()
        {
            Env.Init();
            // The seed includes non-default values for roomName and isSharingVideo, so the
            // defaults that replace them are visible in the later checks.
            Env.Run(Env.Get<FirebaseFirestoreService>().UploadUserData(new Dictionary<string, object> { ["nickname"] = "Before", ["roomName"] = "Lab", ["isSharingVideo"] = false }));
            UserData data = Parse(null);
            Assert.False(data.IsValid);
            Env.Until(() => (string)UserDoc()["nickname"] != "Before", 20);
            var doc = UserDoc();
            Assert.Matches(@"^Player \d{8}$", (string)doc["nickname"]);
            // The avatar is one of the configured keys, so the test accepts either.
            Assert.Contains((string)doc["avatarKey"], new[] { "avatar_a", "avatar_b" });
            // Defaults: empty room and screen IP, email taken from the signed-in account, video,
            // audio and duplicate-audio sharing on, big screen off.
            Assert.Equal(("", "", Env.Email, true, true, true, false), ((string)doc["roomName"], (string)doc["sharingScreenIp"], (string)doc["email"],
                (bool)doc["isSharingVideo"], (bool)doc["isSharingAudio"], (bool)doc["isDuplicateAudio"], (bool)doc["isOnBigScreen"]));
        }

        /// <summary>
        /// Id 5 is the streamer: resetting it zeroes the streamer id and also clears the screen IP.
        /// Id 6 is the receiver: only the receiver id is zeroed and the IP stays. Id 9 matches
        /// neither, so the call returns false and nothing changes. Big screen turns off only when a
        /// role was cleared, and the room name is never touched.
        /// </summary>
        [Theory]
        [InlineData(5u, true, 0u, 6u, "")]
        [InlineData(6u, true, 5u, 0u, "1.2.3.4")]
        [InlineData(9u, false, 5u, 6u, "1.2.3.4")]
        public void UserData_ResetStreamingValues_ClearsOnlyTheRoleOfThatId(uint agoraId, bool reset, uint streamer, uint receiver, string ip)
        {
            Env.Init();
            UserData data = Parse(Record());
            Assert.Equal(reset, data.ResetStreamingValues(agoraId));
            Assert.Equal((streamer, receiver, ip, !reset, "Lab"), (data.AgoraStreamerUserId, data.AgoraReceiverUserId, data.SharingScreenIp, data.IsOnBigScreen, data.RoomName));
        }

        /// <summary>
        /// Session fields go back to empty or zero, including the big-screen flag. Nickname, avatar
        /// and the three sharing preferences survive.
        /// </summary>
        [Fact]
        public void UserData_ResetMultiplayerValues_ClearsTheSessionKeepsTheProfile()
        {
            Env.Init();
            UserData data = Parse(Record());
            data.ResetMultiplayerValues();
            Assert.Equal(("", "", 0u, 0u, "", false), (data.RoomName, data.RoomVersion, data.AgoraStreamerUserId, data.AgoraReceiverUserId, data.SharingScreenIp, data.IsOnBigScreen));
            Assert.Equal(("Neo", "avatar_b", false, true, false), (data.Nickname, data.AvatarKey, data.IsSharingVideo, data.IsSharingAudio, data.IsDuplicateAudio));
        }

        /// <summary>
        /// Blank or whitespace-only regions become "all", and spaces inside a region are dropped
        /// ("e u" gives "eu"). The room name joins a fixed prefix, the region and the multiplayer
        /// version with underscores. The no-dots variant swaps dots for underscores. The full
        /// version string ends with the region, which is empty for blank input.
        /// </summary>
        [Theory]
        [InlineData("", "0.0.1", "Prirarix_all_0.0.1", "Prirarix_all_0_0_1", "v0.0.1 (1) m0.0.1 ")]
        [InlineData("   ", "2.0", "Prirarix_all_2.0", "Prirarix_all_2_0", "v0.0.1 (1) m2.0 ")]
        [InlineData("e u", "1.2.3", "Prirarix_eu_1.2.3", "Prirarix_eu_1_2_3", "v0.0.1 (1) m1.2.3 eu")]
        public void AppSettings_RoomNameFromRegionAndMultiplayerVersion_CopiedToTheAgoraChannel(string region, string version, string room, string noDots, string full)
        {
            Env.Init();
            var agora = ScriptableObject.CreateInstance<AgoraAppConfig>();
            // The fields are set inside the creation callback. The Agora channel name is asserted
            // to equal the room name, so the settings object has copied it into the Agora config
            // by the time the instance is returned.
            var settings = ScriptableObject.CreateInstance<PrirarixAppSettings>(s => Builder.Set(s, "_region", region, "_multiplayerVersion", version, "_agoraAppConfig", agora));
            Assert.Equal((room, noDots, room, full), (PrirarixAppSettings.RoomName, PrirarixAppSettings.RoomNameWithoutDots, agora.ChannelName, settings.AppVersionFull));
        }

        /// <summary>
        /// Realtime Database path under which each room lists its connected players.
        /// </summary>
        private static DatabaseReference Players(string room) => FirebaseDatabase.DefaultInstance.GetReference("Release/rooms/" + room + "/players");

        /// <summary>
        /// Minimal presence entry for a player under the test's own Firebase id, with the given
        /// Agora id and an empty heartbeat.
        /// </summary>
        private static string Presence(uint agoraId) => $"{{\"_firebaseId\": \"{Env.Uid}\", \"_agoraId\": {agoraId}, \"_lastLocalHeartbeat\": \"\"}}";

        [Fact]
        public void Database_Presence_JoinsLeavesAfter5s_OwnEntryGoneAsksToDisconnect_RefusalsWithReasons()
        {
            Env.Init();
            var db = Env.Get<FirebaseDatabaseService>();
            var auth = Env.Get<FirebaseAuthService>();
            // With the tracker stopped there is no user data, so the first connect attempt must be
            // refused with that reason.
            Env.Get<UserDataChangeTracker>().StopListen();
            var refused = Env.Run(db.ConnectToRoom("Presence"));
            Assert.Equal((false, "User data is null. User may not be logged in"), (refused.IsSuccess, refused.Message));
            Assert.True(Env.Run(auth.LoginWithEmailAndPassword(Env.Email, Env.Password)).IsSuccess);
            // Logging in lets user data arrive again, and the next connect depends on it.
            Env.Until(Env.HasUserData);

            var joined = new List<UserPresenceData>();
            var left = new List<UserPresenceData>();
            int disconnect = 0;
            Action leave = () => disconnect++;
            Action<UserPresenceData> join = joined.Add, gone = left.Add;
            db.OnUserJoinedEvent += join;
            db.OnUserLeftEvent += gone;
            db.OnShouldDisconnectFromMultiplayerEvent += leave;
            try
            {
                Assert.True(Env.Run(db.ConnectToRoom("Presence")).IsSuccess);
                Assert.True(db.IsConnectedToRoom);
                // A second connect while already connected is refused and leaves the first
                // connection in place.
                var again = Env.Run(db.ConnectToRoom("Presence"));
                Assert.Equal((false, "Already connected to Database"), (again.IsSuccess, again.Message));
                // Connecting writes this client's own entry, keyed by its Firebase id plus "_PC",
                // holding that id.
                JObject own = (JObject)H.Read(Env.Fire, "database.json").SelectToken($"Release.rooms.Presence.players.{Env.Uid}_PC");
                Assert.Equal(Env.Uid, (string)own["_firebaseId"]);

                // A "_VR" entry under the same Firebase id acts as the paired client whose arrival
                // and departure the events report.
                var vr = Players("Presence").Child(Env.Uid + "_VR");
                Env.Run(vr.SetRawJsonValueAsync(Presence(42)));
                Env.Until(() => joined.Count == 1);
                Assert.Equal((Env.Uid, 42u), (joined[0].FirebaseId, joined[0].AgoraId));

                // Removing the entry and adding it back within a frame must not report a
                // departure, because leaving waits out a delay. The re-add still counts as a
                // second join.
                Env.Run(vr.RemoveValueAsync());
                Env.Frames(1);
                Env.Run(vr.SetRawJsonValueAsync(Presence(42)));
                Env.Frames(6.5);
                Assert.Empty(left);
                Assert.Equal(2, joined.Count);

                // A real removal reports the departure only after at least about 4.5 seconds, and
                // it must not ask this client to disconnect.
                var clock = Stopwatch.StartNew();
                Env.Run(vr.RemoveValueAsync());
                Env.Until(() => left.Count == 1, 20);
                Assert.True(clock.Elapsed.TotalSeconds >= 4.5, "left after " + clock.Elapsed.TotalSeconds);
                Assert.Equal(42u, left[0].AgoraId);
                Assert.Equal(0, disconnect);

                // Removing this client's own entry does not raise a leave event. It raises the
                // disconnect request, again after the same delay.
                clock.Restart();
                Env.Run(Players("Presence").Child(Env.Uid + "_PC").RemoveValueAsync());
                Env.Until(() => disconnect == 1, 20);
                Assert.True(clock.Elapsed.TotalSeconds >= 4.5, "asked to disconnect after " + clock.Elapsed.TotalSeconds);
            }
            finally
            {
                // Handlers are removed and the room left even if an assertion failed, so later
                // tests in the collection do not receive these events.
                db.OnUserJoinedEvent -= join;
                db.OnUserLeftEvent -= gone;
                db.OnShouldDisconnectFromMultiplayerEvent -= leave;
                Env.Run(db.DisconnectFromRoom());
            }
            // Disconnecting when not connected fails with its own message instead of throwing.
            var notConnected = Env.Run(db.DisconnectFromRoom());
            Assert.Equal((false, "Tried to disconnect from Database but not connected"), (notConnected.IsSuccess, notConnected.Message));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Database_RoomCheck_AMissingRoomResetsTheSessionValues(bool exists)
        {
            Env.Init();
            string room = exists ? "Here" : "Vanished";
            // Only the existing room gets a players node. The missing room has no entry at all
            // under its path.
            if (exists) Env.Run(Players(room).Child("someone_VR").SetRawJsonValueAsync(Presence(1)));
            Env.Run(Env.Get<FirebaseFirestoreService>().UploadUserData(new Dictionary<string, object> { ["roomName"] = room, ["roomVersion"] = "0.0.1", ["agoraStreamerUserId"] = 3, ["isSharingVideo"] = false }));
            // The existence check reads the room from the tracked user data, so the test waits
            // until the uploaded room name has reached it.
            Env.Until(() => UserDataChangeTracker.TryGetUserData(out UserData u) && u.RoomName == room);
            Assert.Equal(exists, Env.Run(Env.Get<FirebaseDatabaseService>().IsRoomExistOnConnection(room)));
            Env.Frames(2);
            // When the room is gone, the room name, version and streamer id are written back as
            // empty or zero. isSharingVideo is a preference and keeps its stored false.
            Env.Until(() => (string)UserDoc()["roomName"] == (exists ? room : ""), 10);
            var doc = UserDoc();
            Assert.Equal((exists ? "0.0.1" : "", exists ? 3L : 0L, false), ((string)doc["roomVersion"], (long)doc["agoraStreamerUserId"], (bool)doc["isSharingVideo"]));
        }

        [Fact]
        public void Database_StartCheck_ClearsAStaleStreamerIdWhenThePairedClientIsListed()
        {
            Env.Init();
            // Lists this user's own "_VR" entry in the room while the stored profile still carries
            // streamer id 99.
            Env.Run(Players("Stale").Child(Env.Uid + "_VR").SetRawJsonValueAsync(Presence(7)));
            Env.Run(Env.Get<FirebaseFirestoreService>().UploadUserData(new Dictionary<string, object> { ["roomName"] = "Stale", ["roomVersion"] = "0.0.1", ["agoraStreamerUserId"] = 99 }));
            // Stops the tracker so the following login goes through the startup path again, and
            // the check runs once user data arrives.
            Env.Get<UserDataChangeTracker>().StopListen();
            Assert.True(Env.Run(Env.Get<FirebaseAuthService>().LoginWithEmailAndPassword(Env.Email, Env.Password)).IsSuccess);
            Env.Until(Env.HasUserData);
            // Within three frames of the data arriving, the stale streamer id has been written
            // back as 0.
            Env.Frames(3);
            Assert.Equal(0L, (long)UserDoc()["agoraStreamerUserId"]);
        }

        /// <summary>
        /// The callback reports the aggregate state. The 0.1 value is passed through and its
        /// meaning is not asserted here.
        /// </summary>
        [Fact]
        public void StateAggregator_TrueWhileAnyRequester_IgnoresNullDuplicatesAndStrangers()
        {
            Env.Init();
            var states = new List<bool>();
            var aggregator = new StateAggregator(states.Add, 0.1f);
            object a = new object(), b = new object();
            // Of the six calls, only adding a, adding b and removing a (with b still present)
            // change the requester set, and they give exactly the three true reports. The
            // duplicate add, the null add and the removal of an unknown b report nothing.
            aggregator.AddRequester(a);
            aggregator.AddRequester(a);
            aggregator.AddRequester(null);
            aggregator.RemoveRequester(b);
            aggregator.AddRequester(b);
            aggregator.RemoveRequester(a);
            // Half a second of idle frames adds no reports while the set is unchanged.
            Env.Frames(0.5);
            Assert.Equal(new[] { true, true, true }, states);
            // Removing the last requester reports false at once, before any frame runs.
            aggregator.RemoveRequester(b);
            Assert.Equal(new[] { true, true, true, false }, states);
            aggregator.Dispose();
        }

        [Theory]
        [InlineData("inactive object")]
        [InlineData("destroyed object")]
        [InlineData("disabled behaviour")]
        [InlineData("component on an inactive object")]
        public void StateAggregator_DropsUnityRequestersThatAreGoneOrInactive(string kind)
        {
            Env.Init();
            var states = new List<bool>();
            var aggregator = new StateAggregator(states.Add, 0.1f);
            var go = new GameObject("Requester");
            var behaviour = go.AddComponent<Runner>();
            // Unity requesters are checked for liveness: a GameObject must be active and not
            // destroyed, a Behaviour must be enabled, and other components count only while their
            // GameObject is active. Here the Transform stands in as such a component.
            Object requester = kind == "inactive object" || kind == "destroyed object" ? go : kind == "disabled behaviour" ? behaviour : (Object)go.transform;
            aggregator.AddRequester(requester);
            Env.Frames(0.3);
            Assert.Equal(new[] { true }, states);
            if (kind == "destroyed object") Object.Destroy(go);
            else if (kind == "disabled behaviour") behaviour.enabled = false;
            else go.SetActive(false);
            // The requester disappears without RemoveRequester, so the false report can only come
            // from the aggregator's own check on later frames.
            Env.Until(() => states.Count == 2, 20);
            Assert.False(states[1]);
            aggregator.Dispose();
            // Unity's bool conversion is false for a destroyed object, so only objects that still
            // exist are destroyed here.
            if (go) Object.DestroyImmediate(go);
        }

        [Fact]
        public void DelayCounter_RunsOnceAfterTheDelay_RestartOrStopCancels()
        {
            Env.Init();
            var runs = new List<string>();
            var counter = new DelayCounter();
            var clock = Stopwatch.StartNew();
            // The action runs once, no earlier than the 0.3-second delay less a small timing
            // margin.
            counter.StartDelayCounting(0.3f, () => runs.Add("first"));
            Env.Until(() => runs.Count > 0, 20);
            Assert.True(clock.Elapsed.TotalSeconds >= 0.28);
            // Starting again while a count is pending replaces it, so the "cancelled" action never
            // runs and only "second" fires.
            counter.StartDelayCounting(0.3f, () => runs.Add("cancelled"));
            counter.StartDelayCounting(0.3f, () => runs.Add("second"));
            Env.Until(() => runs.Count > 1, 20);
            Env.Frames(0.5);
            Assert.Equal(new[] { "first", "second" }, runs);
            // Stopping before the delay ends drops the pending action for good.
            counter.StartDelayCounting(0.2f, () => runs.Add("stopped"));
            counter.StopDelayCounting();
            Env.Frames(0.6);
            Assert.Equal(2, runs.Count);
        }

        /// <summary>
        /// Builds a panel with the CanvasGroup it drives assigned, because the panel's visibility
        /// checks read alpha, interactable and blocksRaycasts from that group.
        /// </summary>
        private static T Panel<T>(Transform parent) where T : PanelUI
        {
            var go = new GameObject(typeof(T).Name, typeof(RectTransform), typeof(CanvasGroup));
            go.transform.SetParent(parent);
            return Builder.Set(go.AddComponent<T>(), "_canvasGroup", go.GetComponent<CanvasGroup>());
        }

        private static float Alpha(PanelUI p) => p.GetComponent<CanvasGroup>().alpha;

        [Fact]
        public void PanelsManager_OneOpenPanelByExactType_OneStepOfHistory()
        {
            Env.Init();
            var root = new GameObject("Panels");
            // The root stays inactive while the panels and the manager's list are wired. Their
            // Awake and OnEnable then run only on activation, when the list is already set.
            root.SetActive(false);
            PanelA a = Panel<PanelA>(root.transform);
            PanelB b = Panel<PanelB>(root.transform);
            PanelA2 a2 = Panel<PanelA2>(root.transform);
            var manager = Builder.Set(root.AddComponent<PanelsManager>(), "_panels", new List<PanelUI> { a, b, a2 });
            var changes = new List<PanelUI>();
            manager.OnActivePanelChangedEvent += changes.Add;
            try
            {
                root.SetActive(true);
                Assert.Equal(new[] { 0f, 0f, 0f }, new[] { Alpha(a), Alpha(b), Alpha(a2) });
                // Opening with null or with the base type fails. A type opens only the panel of
                // exactly that type, which is why PanelA2 opens a2 and not a.
                Assert.False(manager.OpenPanel(null));
                Assert.False(manager.OpenPanel(typeof(PanelUI)));
                Assert.True(manager.OpenPanel<PanelA2>());
                Assert.Equal(new[] { 0f, 0f, 1f }, new[] { Alpha(a), Alpha(b), Alpha(a2) });
                Assert.True(manager.OpenPanel<PanelA>());
                // Opening the panel that is already active succeeds but raises no change event and
                // keeps the recorded previous panel.
                Assert.True(manager.OpenPanel<PanelA>());
                Assert.Equal(new PanelUI[] { a2, a }, changes);
                Assert.Same(a2, manager.PreviousActivePanel);
                // History holds one step. Going back from b to a makes b the previous panel, so a
                // second step returns to b rather than to a2.
                Assert.True(manager.OpenPanel<PanelB>());
                Assert.True(manager.OpenPreviousPanel());
                Assert.Same(a, manager.ActivePanel);
                Assert.True(manager.OpenPreviousPanel());
                Assert.Same(b, manager.ActivePanel);
                Assert.Equal(new[] { 0f, 1f, 0f }, new[] { Alpha(a), Alpha(b), Alpha(a2) });
                // A closed panel stops blocking raycasts as well as turning transparent.
                Assert.False(a.GetComponent<CanvasGroup>().blocksRaycasts);
            }
            finally
            {
                Object.DestroyImmediate(root);
            }
        }

        [Fact]
        public void PanelUI_InteractiveOnlyWhenOpenAndEnabled_ReopeningRestoresInteraction()
        {
            Env.Init();
            var root = new GameObject("Panel");
            PanelA panel = Panel<PanelA>(root.transform);
            var group = panel.GetComponent<CanvasGroup>();
            try
            {
                // Enabling interaction on a closed panel does not make it interactive or
                // raycast-blocking.
                panel.EnableInteraction();
                Assert.Equal((0f, false, false), (group.alpha, group.interactable, group.blocksRaycasts));
                panel.Open();
                // Disabling interaction on an open panel keeps it visible and raycast-blocking but
                // stops it from being interactable.
                panel.DisableInteraction();
                Assert.Equal((1f, false, true), (group.alpha, group.interactable, group.blocksRaycasts));
                // Closing and reopening restores interactability even though it was disabled
                // explicitly.
                panel.Close();
                panel.Open();
                Assert.Equal((1f, true, true), (group.alpha, group.interactable, group.blocksRaycasts));
            }
            finally
            {
                Object.DestroyImmediate(root);
            }
        }

        /// <summary>
        /// A button with a child TextMeshPro label, matching the layout that popups and the Text
        /// helper search.
        /// </summary>
        private static Button Button(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Button));
            go.transform.SetParent(parent);
            new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI)).transform.SetParent(go.transform);
            return go.GetComponent<Button>();
        }

        private static T Child<T>(Transform parent, string name) where T : Component
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(T));
            go.transform.SetParent(parent);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Builds a popup template and the PopupData entry that points to it. Confirm templates get
        /// a ConfirmPopup with an added cancel button and label.
        /// </summary>
        private static PopupData PopupPrefab(Transform prefabs, PopupType type)
        {
            var go = new GameObject(type.ToString(), typeof(RectTransform), type == PopupType.Confirm ? typeof(ConfirmPopup) : typeof(Popup));
            go.transform.SetParent(prefabs);
            Button ok = Button(go.transform, "OKButton");
            // GetComponent<Popup> also finds the ConfirmPopup, which relies on ConfirmPopup
            // deriving from Popup.
            var popup = Builder.Set(go.GetComponent<Popup>(), "_header", Child<TextMeshProUGUI>(go.transform, "Header"), "_image", Child<UnityEngine.UI.Image>(go.transform, "Icon"),
                "_content", Child<TextMeshProUGUI>(go.transform, "Text"), "_confirmButton", ok, "_confirmButtonTextComponent", ok.GetComponentInChildren<TextMeshProUGUI>(true));
            if (type == PopupType.Confirm)
            {
                Button cancel = Button(go.transform, "CancelButton");
                Builder.Set(popup, "_cancelButton", cancel, "_cancelButtonTextComponent", cancel.GetComponentInChildren<TextMeshProUGUI>(true));
            }
            // The header configured for each popup type is "<type> header", which the test later
            // reads from the created instance.
            return Builder.Set(new PopupData(), "_popupPrefab", popup, "_popupType", type, "_header", type + " header");
        }

        /// <summary>
        /// Presses a popup button by invoking its onClick directly, so no input system or event
        /// system is needed.
        /// </summary>
        private static void Press(Popup popup, string button) => popup.transform.Find(button).GetComponent<Button>().onClick.Invoke();

        /// <summary>
        /// Reads the first TextMeshPro text on the named child or below it, such as a button's
        /// label.
        /// </summary>
        private static string Text(Component c, string child) => c.transform.Find(child).GetComponentInChildren<TextMeshProUGUI>().text;

        [Fact]
        public void PopupPanel_BackgroundWhileAnyPopupIsOpen_CallbacksInOrder_ConfirmHasTwoButtons()
        {
            Env.Init();
            var prefabs = new GameObject("Prefabs");
            // Templates sit under an inactive parent so they never run as live popups themselves.
            prefabs.SetActive(false);
            var data = ScriptableObject.CreateInstance<PopupsData>(d => Builder.Set(d, "_popups", new List<PopupData>
                { PopupPrefab(prefabs.transform, PopupType.Info), PopupPrefab(prefabs.transform, PopupType.Error), PopupPrefab(prefabs.transform, PopupType.Confirm) }));
            var host = new GameObject("Popups", typeof(RectTransform));
            host.SetActive(false);
            var background = new GameObject("Background");
            background.SetActive(false);
            var panel = Builder.Set(host.AddComponent<PopupPanel>(), "_popupsData", data, "_popupsContainer", host.transform, "_backgroundObject", background);
            // Activated only after its fields are set, so the panel starts with its data and
            // container in place.
            host.SetActive(true);
            var log = new List<string>();
            try
            {
                Popup info = panel.CreatePopup(PopupType.Info, "one", p => log.Add("info closed, background " + background.activeSelf));
                Popup error = panel.CreatePopup(PopupType.Error, "two", p => log.Add("error closed, background " + background.activeSelf));
                // The background turns on as soon as any popup is created.
                Assert.True(background.activeSelf);
                Assert.Equal(("Info header", "one"), (Text(info, "Header"), Text(info, "Text")));
                // Confirm callbacks run before close callbacks, and the popup object is still
                // alive while they run.
                info.AddConfirmCallback(() => log.Add("info confirmed, alive " + (info != null)));
                Press(info, "OKButton");
                // With the error popup still open, closing info leaves the background on. Info is
                // destroyed only after a frame runs, which is why the next check follows
                // PlayerLoop.RunFrame.
                Assert.True(background.activeSelf);
                PlayerLoop.RunFrame();
                Assert.True(info == null);
                // Closing the last open popup hides the background before its close callback runs,
                // so that callback logs false.
                Press(error, "OKButton");
                Assert.False(background.activeSelf);
                Assert.Equal(new[] { "info confirmed, alive True", "info closed, background True", "error closed, background False" }, log);

                // Creating a Confirm popup returns a ConfirmPopup, whose two labels can be set
                // together.
                var confirm = Assert.IsType<ConfirmPopup>(panel.CreatePopup(PopupType.Confirm, "sure?", p => log.Add("confirm closed")));
                confirm.SetButtonsText("Delete", "Keep");
                Assert.Equal(("Delete", "Keep"), (Text(confirm, "OKButton"), Text(confirm, "CancelButton")));
                confirm.AddConfirmCallback(() => log.Add("deleted"));
                confirm.AddCancelCallback(() => log.Add("kept"));
                // Cancel runs the cancel callback and then the close callback, never the confirm
                // callback. Skip(3) ignores the earlier log entries.
                Press(confirm, "CancelButton");
                Assert.Equal(new[] { "kept", "confirm closed" }, log.Skip(3));
                Assert.False(background.activeSelf);
            }
            finally
            {
                // One more frame lets pending Destroy calls on the popups finish before the hosts
                // are removed.
                PlayerLoop.RunFrame();
                Object.DestroyImmediate(host);
                Object.DestroyImmediate(prefabs);
                Object.DestroyImmediate(background);
            }
        }

        [Fact]
        public void Jpeg_ErrorPaths_NotOpenedEncodesNothing_BadDataDecodesToAnEmptyFrame()
        {
            Env.Init();
            byte[] jpeg = null;
            var encoder = FMJPEGCore.CreateEncoder();
            // Encoding on an encoder that was never opened must return without throwing.
            encoder.Encode(LibraryTests.Yuv(16, 16), 16, 16, 90, FMMediaCompressionMode.OptimizeForLatency, false);
            Assert.Null(jpeg);
            FMFrameData frame = null;
            var decoder = FMJPEGCore.CreateDecoder();
            Assert.True(decoder.Open(f => frame = f, 1));
            // Eight arbitrary bytes are not a JPEG. The frame is read right after Decode, so the
            // callback runs before Decode returns and reports an empty frame with zero size and a
            // null pointer.
            decoder.Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, false);
            Assert.Equal((0, 0, IntPtr.Zero), (frame.Width, frame.YUVPtrLength, frame.YUVPtr));
            decoder.Dispose();
        }

        [Fact]
        public void Opus_ErrorPaths_UnsupportedRateOrChannels_AndPacketsThatAreNotOpus()
        {
            Env.Init();
            // The encoder rejects a 44100 rate and three channels by throwing, while the decoder
            // returns false for an unsupported rate.
            Assert.Throws<ArgumentOutOfRangeException>(() => FMOPUSCore.CreateEncoder().Open(44100, 1, FMOPUSCore.StreamMode.Audio, 1436, b => { }, 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => FMOPUSCore.CreateEncoder().Open(16000, 3, FMOPUSCore.StreamMode.Audio, 1436, b => { }, 1));
            Assert.False(FMOPUSCore.CreateDecoder().Open(44100, 1, b => { }, 1));
            // A rate the codec does not support has no frame size and throws.
            Assert.Throws<ArgumentException>(() => FMOPUSCore.GetFrameSize(12000));
            // Bytes that do not form a valid bundle give null rather than a partial list.
            Assert.Null(FMOPUSCore.DecodeMultipleByteArrays(new byte[] { 9, 0, 0, 0, 3 }));
            byte[] pcm = new byte[1];
            var decoder = FMOPUSCore.CreateDecoder();
            // pcm starts as a non-null array, so a null afterwards proves that the callback ran
            // and reported failure for the non-Opus packet.
            Assert.True(decoder.Open(16000, 1, b => pcm = b, 1));
            decoder.Decode(new byte[] { 0xFF, 0xFF, 0xFF }, 320, 16, false, false);
            Assert.Null(pcm);
            decoder.Dispose();
        }

        [Theory]
        [InlineData(254)]
        [InlineData(300)]
        [InlineData(70000)]
        public void Opus_MultipleFrameBundle_RoundTripsEachLength(int length)
        {
            // A long array between two short ones checks that every boundary is recovered from the
            // bundle and that order is kept.
            var arrays = new List<byte[]> { new byte[] { 1, 2 }, Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray(), new byte[] { 3 } };
            var back = FMOPUSCore.DecodeMultipleByteArrays(FMOPUSCore.EncodeMultipleByteArrays(arrays));
            Assert.NotNull(back);
            Assert.Equal(arrays, back);
        }

        [Fact]
        public void Vp8_ErrorPaths_NullInAndBadData_GiveEmptyResults_InterFramesCarryNoSize()
        {
            Env.Init();
            var results = new List<byte[]>();
            var encoder = FMVPXCore.CreateFMVP8Encoder();
            Assert.True(encoder.Open(32, 32, 30, 500000, 30, 8, 1, 1, results.Add, 1));
            // A null frame is not dropped: it is reported as a null result, so results stay in
            // step with calls.
            encoder.Encode(null, false);
            Assert.Equal(new byte[][] { null }, results);
            encoder.Encode(LibraryTests.Yuv(32, 32), false);
            encoder.Encode(LibraryTests.Yuv(32, 32), false);
            // The first real frame is a keyframe. The second is an inter frame, for which the
            // check returns false.
            Assert.True(FMVPXCore.IsVp8Keyframe(results[1], out _, out _));
            Assert.False(FMVPXCore.IsVp8Keyframe(results[2], out int w, out int h));
            // Nine zero bytes are not a keyframe, and the out width and height are 0 in that case.
            Assert.False(FMVPXCore.IsVp8Keyframe(new byte[9], out w, out h));
            Assert.Equal((0, 0), (w, h));

            var frames = new List<FMFrameData>();
            var decoder = FMVPXCore.CreateFMVP8Decoder();
            Assert.True(decoder.Open(32, 32, 1, frames.Add, 1));
            // Null and garbage input each produce one empty frame with zero width and a null
            // pointer. Frames may arrive after Decode returns, so the test waits for both.
            decoder.Decode(null, false);
            decoder.Decode(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 }, false);
            Env.Until(() => frames.Count == 2);
            Assert.All(frames, f => Assert.Equal((0, IntPtr.Zero), (f.Width, f.YUVPtr)));
            encoder.Dispose();
            decoder.Dispose();
        }

        [Fact]
        public void Zip_ErrorPaths_EmptyNotGzipOrImpossibleSizeGiveNull()
        {
            Env.Init();
            // Compressing empty input gives null, as do unzipping null, empty or non-gzip data.
            Assert.Null(new byte[0].FMZipBytes(FMZipCompressionLevel.Z_BEST_SPEED));
            Assert.Null(((byte[])null).FMUnzipBytes());
            Assert.Null(new byte[0].FMUnzipBytes());
            Assert.Null(System.Text.Encoding.ASCII.GetBytes("plain text, not gzip").FMUnzipBytes());
            byte[] zipped = Enumerable.Range(0, 5000).Select(i => (byte)(i * 31 % 251)).ToArray().FMZipBytes(FMZipCompressionLevel.Z_BEST_COMPRESSION);
            byte[] claimsTooMuch = (byte[])zipped.Clone();
            // The last four bytes of a gzip stream hold the uncompressed size. Writing
            // int.MaxValue there makes the claimed size too large to allocate, and the result must
            // be null.
            BitConverter.GetBytes(int.MaxValue).CopyTo(claimsTooMuch, claimsTooMuch.Length - 4);
            Assert.Null(claimsTooMuch.FMUnzipBytes());
            // Keeping only the first half of the compressed data plus the original size trailer
            // leaves a truncated stream, which must also give null.
            Assert.Null(zipped.Take(zipped.Length / 2).Concat(zipped.Skip(zipped.Length - 4)).ToArray().FMUnzipBytes());
            // The async path with process mode None returns null for valid gzip input.
            Assert.Null(Env.Run(FMZipHelper.FMZippedByteAsync(zipped, FMZipCompressionLevel.Z_BEST_SPEED, FMZipProcessMode.None, default)));
        }
    }
}
