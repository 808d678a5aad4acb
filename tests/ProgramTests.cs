/*
 * Runs the whole program end to end. Each App starts it with chosen environment settings, sends
 * scripted clicks, typing and keys, and waits until the text dump of its screen contains expected
 * lines. Backend state lives in files the tests read and edit between steps: accounts.json, user
 * documents, the realtime database and storage under app.Fire, and preferences under app.Data.
 * This lets a test change data as another client would and watch the program react. Helpers seed
 * accounts and sessions, and hold a file lock to keep an operation pending. They also listen to
 * the program's streaming server from inside its network namespace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Prirarix.Tests
{
    /// <summary>The program started from host/ and driven as a person does.</summary>
    [Collection("program")]
    public class ProgramTests
    {
        /// <summary>
        /// Heading the screen dump shows while popups dim the background; its absence means every
        /// popup has closed.
        /// </summary>
        private const string Dimmed = "Popups (over a dimmed background):";

        /// <summary>
        /// Seeds an account keyed by uid with email, token and password hash H.Hash(uid, password).
        /// A null password stores an empty string instead of a hash.
        /// </summary>
        private static void Account(App app, string uid, string email, string password) =>
            app.Edit("accounts.json", a => a[uid] = new JObject { ["email"] = email, ["password"] = password == null ? "" : H.Hash(uid, password), ["token"] = "token-" + uid });

        /// <summary>
        /// Writes the saved session the program reads at start-up to sign the user back in.
        /// </summary>
        private static void Session(App app, string uid, string email) =>
            File.WriteAllText(Path.Combine(app.Data, "firebase-session.json"), new JObject { ["uid"] = uid, ["email"] = email }.ToString());

        /// <summary>
        /// Locks the first byte of the lock file under app.Fire. While it is held the program's
        /// backend work stays pending, which lets tests see the busy indicator. The caller must
        /// unlock and dispose it.
        /// </summary>
        private static FileStream HoldLock(App app)
        {
            Directory.CreateDirectory(app.Fire);
            var f = new FileStream(Path.Combine(app.Fire, "lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
            f.Lock(0, 1);
            return f;
        }

        /// <summary>
        /// Opens the login form from the SignIn panel and submits the given credentials.
        /// </summary>
        private static void Login(App app, string email, string password)
        {
            app.Until("open panel: SignIn");
            app.Send("click SignIn/LoginButton", "type Login/EmailField " + email, "type Login/PasswordField " + password, "click Login/LoginButton");
        }

        [Theory]
        [InlineData("none")]
        [InlineData("saved")]
        [InlineData("stale")]
        public void StartUp_OpensSignIn_Profile_OrSaysTheSessionFailed(string session)
        {
            using (var app = new App())
            {
                // With no saved session the program opens SignIn and shows no busy indicator.
                if (session == "none")
                {
                    app.Start().Until("open panel: SignIn", "busy indicator: hidden");
                    return;
                }
                // "saved" seeds the account the session points to. "stale" leaves the session
                // pointing at an account that does not exist.
                if (session == "saved") Account(app, "u1", "", null);
                Session(app, "u1", "");
                if (session == "stale")
                {
                    // A session whose account is gone shows an error popup instead of SignIn; only
                    // pressing OK leads back to SignIn.
                    string s = app.Start().Until("Popups/Error/Text: Cannot log in into your account", Dimmed);
                    Assert.DoesNotContain("open panel: SignIn", s);
                    app.Send("click Popups/Error/OKButton");
                    app.Until("open panel: SignIn");
                    return;
                }
                // While the lock is held, sign-in from the saved session stays in progress, with
                // the busy indicator shown and no panel open. Releasing the lock lets it finish on
                // Profile as a guest.
                using (var hold = HoldLock(app))
                {
                    app.Start().Until("busy indicator: shown", "open panel: none");
                    hold.Unlock(0, 1);
                }
                app.Until("open panel: Profile", "Profile/LoginTypeText: Guest", "busy indicator: hidden");
            }
        }

        [Fact]
        public void GuestSignIn_ShowsGuest_OrAFailurePopupThatReturnsInteraction()
        {
            using (var app = new App())
            {
                // A directory where accounts.json should be makes guest sign-in fail.
                Directory.CreateDirectory(Path.Combine(app.Fire, "accounts.json"));
                app.Start().Until("open panel: SignIn");
                app.Send("click SignIn/GuestButton");
                string s = app.Until("Popups/Error/Text: Failed to sign in as Guest");
                // While the error popup is up, the guest button is listed as unusable.
                Assert.Contains("[Continue as guest] SignIn/GuestButton (can't be used now)", s);
                app.Send("click Popups/Error/OKButton");
                // After OK the button is usable again and nothing is dimmed.
                app.Until(x => x.Contains("[Continue as guest] SignIn/GuestButton\n") && !x.Contains(Dimmed));
                Directory.Delete(Path.Combine(app.Fire, "accounts.json"));
                app.Guest();
            }
        }

        [Fact]
        public void Register_WarnsLive_CreatesOrLinksAccounts_AndShowsErrors()
        {
            using (var app = new App())
            {
                app.Start().Until("open panel: SignIn");
                // Warnings update while typing, before any submit. Six characters is too short,
                // and the field shows one asterisk per character.
                app.Send("click SignIn/RegisterButton", "type Register/PasswordField short1");
                string s = app.Until("Register/PasswordWarningText: Password should be at least 8 characters");
                Assert.Contains("Register/PasswordField: \"******\"", s);
                // A space counts as an invalid character.
                app.Send("type Register/PasswordField bad pass1");
                app.Until("Register/PasswordWarningText: Password contains invalid characters");
                // Showing the password reveals the plain text and swaps the Show button for Hide.
                app.Send("click Register/ShowPasswordButton");
                s = app.Until("Register/PasswordField: \"bad pass1\"", "[Hide] Register/HidePasswordButton");
                Assert.DoesNotContain("] Register/ShowPasswordButton", s);
                app.Send("click Register/BackButton");
                app.Until("open panel: SignIn");

                // Both fields are trimmed. The email loses its spaces, and the 9-character
                // password shows 9 asterisks.
                app.Send("click SignIn/RegisterButton", "type Register/EmailField   new@example.com ", "type Register/PasswordField  goodpass1  ");
                app.Until("Register/EmailField: \"new@example.com\"", "Register/PasswordField: \"*********\"");
                app.Send("click Register/RegisterButton");
                // The profile shows the email masked, keeping only the first and last letters of
                // the part before @.
                app.Until("open panel: Profile", "Profile/LoginTypeText: n*****w@example.com");
                string first = app.Uid;
                Assert.Equal("new@example.com", (string)app.Doc("accounts.json")[first]["email"]);
                app.Send("click Controls/LogOutButton");
                app.Until("open panel: SignIn");

                // Registering from a guest profile links the email to that guest's uid. An email
                // already in use is refused and the Register panel stays open.
                app.Guest();
                string guest = app.Uid;
                app.Send("click Profile/RegisterButton", "type Register/EmailField new@example.com", "type Register/PasswordField goodpass1", "click Register/RegisterButton");
                app.Until("Popups/Error/Text: This email is already taken by another account", "open panel: Register");
                app.Send("click Popups/Error/OKButton", "type Register/EmailField guest@example.com", "type Register/PasswordField goodpass2", "click Register/RegisterButton");
                app.Until("open panel: Profile", "Profile/LoginTypeText: g*****t@example.com");
                JObject accounts = app.Doc("accounts.json");
                // Exactly two accounts exist: the first registered user, and the guest, whose
                // record now holds the new email and hash.
                Assert.Equal(2, accounts.Count);
                Assert.Equal("guest@example.com", (string)accounts[guest]["email"]);
                Assert.Equal(H.Hash(guest, "goodpass2"), (string)accounts[guest]["password"]);
            }
        }

        [Fact]
        public void LogIn_WithEmailAndPassword_WrongOnesAreRefused()
        {
            using (var app = new App())
            {
                Account(app, "u4", "me@example.com", "rightpass1");
                app.Start();
                Login(app, "me@example.com", "wrongpass1");
                // A wrong password shows an error over the still-open Login panel.
                app.Until("Popups/Error/Text: Wrong email or password", "open panel: Login");
                app.Send("click Popups/Error/OKButton", "type Login/PasswordField rightpass1", "click Login/LoginButton");
                app.Until("open panel: Profile", "Profile/LoginTypeText: m*****e@example.com");
                // A correct login restores the account's existing uid.
                Assert.Equal("u4", app.Uid);
            }
        }

        [Fact]
        public void ProfileRecord_DefaultsForANewUser_LaterChangesTracked()
        {
            using (var app = new App())
            {
                string s = app.Start().Guest();
                JObject doc = null;
                // The new user's record reaches 13 fields; it is polled because it is written
                // while the program runs on.
                Assert.True(H.Poll(() => (doc = app.Doc(H.UserDoc(app.Uid))) != null && doc.Count == 13), "profile record " + doc);
                // The default nickname is "Player " plus eight digits, and the Profile field shows
                // it.
                Assert.Matches(@"^Player \d{8}$", (string)doc["nickname"]);
                Assert.Contains($"Profile/NicknameField: \"{doc["nickname"]}\"", s);
                // Defaults: one of the three configured avatars, video, audio and duplicate audio
                // on, and big screen off.
                Assert.Contains((string)doc["avatarKey"], new[] { "avatar_1", "avatar_2", "avatar_3" });
                Assert.True((bool)doc["isSharingVideo"] && (bool)doc["isSharingAudio"] && (bool)doc["isDuplicateAudio"]);
                Assert.False((bool)doc["isOnBigScreen"]);
                // Concatenating five text fields to "" checks that all are empty at once; the sum
                // does the same for both Agora ids.
                Assert.Equal("", (string)doc["email"] + doc["roomName"] + doc["roomVersion"] + doc["sharingScreenIp"] + doc["avatars"]);
                Assert.Equal(0, (long)doc["agoraStreamerUserId"] + (long)doc["agoraReceiverUserId"]);
                // A change made directly to the stored record reaches the open Profile panel.
                app.EditUser(u => u["nickname"] = "Changed Elsewhere");
                app.Until("Profile/NicknameField: \"Changed Elsewhere\"");
            }
        }

        [Fact]
        public void ProfilePanel_NicknameCleanedAndSaved_AvatarLinkBehindConfirm()
        {
            using (var app = new App())
            {
                Account(app, "u6", "pat@example.com", "patpass12");
                app.Start();
                Login(app, "pat@example.com", "patpass12");
                string s = app.Until("open panel: Profile", "Profile/LoginTypeText: p*****t@example.com", "Profile/NicknameField: \"Player");
                // A signed-in email user has the avatar button and no register button. File
                // sharing is disabled while not connected.
                Assert.Contains("[Change avatar] Profile/AvatarButton\n", s);
                Assert.DoesNotContain("Profile/RegisterButton", s);
                Assert.Contains("[File sharing] Profile/FileSharingButton (can't be used now)", s);
                // Typed nicknames are trimmed and lose characters such as "!": "   Ann " shows as
                // "Ann" and "Bob!" as "Bob".
                app.Send("type Profile/NicknameField   Ann ");
                app.Until("Profile/NicknameField: \"Ann\"");
                app.Send("type Profile/NicknameField Bob!");
                app.Until("Profile/NicknameField: \"Bob\"");
                app.Send("click Profile/SaveNicknameButton");
                app.Until("Popups/Info/Text: Your nickname has been changed");
                // Saving writes the cleaned nickname to the user's record.
                Assert.Equal("Bob", (string)app.Doc(H.UserDoc("u6"))["nickname"]);
                app.Send("click Popups/Info/OKButton", "click Profile/AvatarButton");
                app.Until("[Open Link] Popups/Confirm/OKButton", "[Cancel] Popups/Confirm/CancelButton", "open this link: quest.meta.com/avatar");
                // mark is the output length before the click, so WaitOutput matches only what is
                // printed afterwards.
                int mark = app.Output.Length;
                app.Send("click Popups/Confirm/OKButton");
                // Confirming the popup makes the program print its OpenURL call and then close the
                // popup.
                app.WaitOutput("OpenURL: https://quest.meta.com/avatar", mark);
                app.Until(x => !x.Contains(Dimmed));
            }
        }

        [Fact]
        public void LogOut_BackToSignIn_NotWhileConnected()
        {
            using (var app = new App())
            {
                app.Start().Connect();
                app.Send("click Controls/ProfileButton");
                // While connected, log out is unavailable, so the click sent before disconnecting
                // has no effect.
                app.Until("open panel: Profile", "[Log out] Controls/LogOutButton (can't be used now)");
                app.Send("click Controls/LogOutButton", "click Controls/DisconnectButton");
                app.Until("Connection: disconnected", "[Log out] Controls/LogOutButton\n");
                // The saved session survives a disconnect and is deleted only on log out.
                Assert.True(File.Exists(Path.Combine(app.Data, "firebase-session.json")));
                app.Send("click Controls/LogOutButton");
                app.Until("open panel: SignIn");
                Assert.False(File.Exists(Path.Combine(app.Data, "firebase-session.json")));
            }
        }

        [Fact]
        public void Connect_ToTheVrAppsRoom_PresenceAddressAndCooldown()
        {
            using (var app = new App("PRIRARIX_AGORA_CERTIFICATE=app-certificate"))
            {
                string s = app.Start().Guest();
                // Without a room name from the VR app there is only a Waiting button, which
                // explains itself in a popup.
                Assert.Contains("[Waiting for room] Controls/WaitingButton", s);
                Assert.DoesNotContain("Controls/ConnectButton", s);
                app.Send("click Controls/WaitingButton");
                app.Until("Popups/Info/Text: You should create or join room from your VR application to be able to connect");
                app.Send("click Popups/Info/OKButton");
                // Once a room name is set for the user, Waiting turns into Connect.
                app.SetRoom("Lab");
                s = app.Until("[Connect] Controls/ConnectButton");
                Assert.DoesNotContain("Controls/WaitingButton", s);
                app.Send("click Controls/ConnectButton");
                s = app.Until("open panel: Screen", "Connection: connected", "[Disconnect] Controls/DisconnectButton");
                // The presence entry is keyed by uid plus _PC under the room's players, and its
                // _firebaseId is the uid.
                string uid = app.Uid, entry = $"Release.rooms.Lab.players.{uid}_PC";
                Assert.Equal(uid, (string)app.Db(entry + "._firebaseId"));
                // The same path is registered for removal on disconnect, kept as files under
                // ondisconnect.
                Assert.Contains($"Release/rooms/Lab/players/{uid}_PC", string.Concat(Directory.GetFiles(Path.Combine(app.Fire, "ondisconnect")).Select(File.ReadAllText)));
                // Connecting publishes the streaming address and the Agora streamer id to the user
                // record, and the same id to the presence entry.
                Assert.True(H.Poll(() => (string)app.Doc(H.UserDoc(uid))["sharingScreenIp"] == "127.0.0.1"), "sharingScreenIp");
                Assert.True(H.Poll(() => (long)app.Doc(H.UserDoc(uid))["agoraStreamerUserId"] > 0 &&
                    (long)app.Db(entry + "._agoraId") == (long)app.Doc(H.UserDoc(uid))["agoraStreamerUserId"]), "agora id in presence");
                app.Send("click Controls/ProfileButton");
                s = app.Until("open panel: Profile", "Profile/NicknameField");
                // While connected, the nickname can't be edited but file sharing becomes
                // available.
                Assert.Contains("(can't be used now)", s.Split('\n').First(l => l.Contains("Profile/NicknameField")));
                Assert.Contains("[File sharing] Profile/FileSharingButton\n", s);

                // Reconnecting at once shows Connecting..., but it completes only 6 seconds or
                // more after the disconnect click.
                var clock = Stopwatch.StartNew();
                app.Send("click Controls/DisconnectButton");
                app.Until("Connection: disconnected", "[Connect] Controls/ConnectButton");
                app.Send("click Controls/ConnectButton");
                app.Until("Controls/ConnectingText: Connecting...");
                app.Until("Connection: connected");
                Assert.True(clock.Elapsed.TotalSeconds >= 6, "reconnected after " + clock.Elapsed.TotalSeconds + " s");
            }
        }

        [Theory]
        [InlineData("button")]
        [InlineData("room name")]
        [InlineData("presence gone")]
        [InlineData("agora failed")]
        public void Disconnect_ByEachCause_OpensProfileAndSavesQuitTime(string cause)
        {
            // The "agora failed" case runs with a different certificate, after which the Agora
            // state reaches FAILED.
            using (var app = new App(cause == "agora failed" ? new[] { "PRIRARIX_AGORA_CERTIFICATE=another-certificate" } : new string[0]))
            {
                app.Start();
                string entry = null;
                if (cause == "agora failed")
                {
                    app.Guest();
                    app.SetRoom("R");
                    app.Until("[Connect] Controls/ConnectButton");
                    app.Send("click Controls/ConnectButton");
                    app.WaitOutput("state CONNECTION_STATE_FAILED");
                }
                else
                {
                    app.Connect();
                    entry = $"Release.rooms.R.players.{app.Uid}_PC";
                    // The program rewrites its entry once Agora gives it an id; removed before that, it would come back.
                    Assert.True(H.Poll(() => (long?)app.Db(entry + "._agoraId") > 0), "no agora id in the presence entry");
                    // Each cause ends the session: the button, the room name changing in the user
                    // record, or the presence entry vanishing. The last takes at least 4.5 seconds
                    // to be noticed.
                    var clock = Stopwatch.StartNew();
                    if (cause == "button") app.Send("click Controls/DisconnectButton");
                    if (cause == "room name") app.EditUser(u => u["roomName"] = "Elsewhere");
                    if (cause == "presence gone") app.EditDb(db => db.SelectToken(entry).Parent.Remove());
                    app.Until("open panel: Profile", "Connection: disconnected");
                    if (cause == "presence gone") Assert.True(clock.Elapsed.TotalSeconds >= 4.5, "left after " + clock.Elapsed.TotalSeconds);
                }
                app.Until("open panel: Profile", "Connection: disconnected");
                // Whatever the cause, the presence entry is removed within 20 seconds.
                Assert.True(H.Poll(() => app.Db($"Release.rooms.R.players.{app.Uid}_PC") == null, 20), "presence entry left behind");
                // The quit time is saved as Unix seconds in playerprefs.json and must fall within
                // the last minute.
                long quit = long.Parse((string)H.Read(app.Data, "playerprefs.json")["lastQuitTime"]);
                Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - quit, 0, 60);
            }
        }

        [Fact]
        public void RoomPresence_HeartbeatAndThePairedClientLeaving()
        {
            using (var app = new App())
            {
                app.Start().Connect();
                string uid = app.Uid, room = "Release.rooms.R.players.";
                // Adds a paired VR entry with Agora id 77, and marks the user as on the big screen
                // with 77 as receiver.
                app.EditDb(db => db.SelectToken(room.TrimEnd('.'))[uid + "_VR"] = new JObject { ["_firebaseId"] = uid, ["_agoraId"] = 77, ["_lastLocalHeartbeat"] = "" });
                app.EditUser(u => { u["agoraReceiverUserId"] = 77; u["isOnBigScreen"] = true; });
                // The program writes a parsable date as its heartbeat; up to 90 seconds are
                // allowed for it.
                Assert.True(H.Poll(() => DateTime.TryParse((string)app.Db(room + uid + "_PC._lastLocalHeartbeat"), out _), 90), "no heartbeat in 90 s");

                // Removing the VR entry makes the program reset the receiver id, big screen flag,
                // room name and version. It then disconnects and waits for a room again.
                app.EditDb(db => db.SelectToken(room + uid + "_VR").Parent.Remove());
                Assert.True(H.Poll(() =>
                {
                    JObject u = app.Doc(H.UserDoc(uid));
                    return (long)u["agoraReceiverUserId"] == 0 && !(bool)u["isOnBigScreen"] && (string)u["roomName"] == "" && (string)u["roomVersion"] == "";
                }, 30), "values not reset: " + app.Doc(H.UserDoc(uid)));
                app.Until("Connection: disconnected", "[Waiting for room] Controls/WaitingButton");
            }
        }

        [Fact]
        public void ScreenChoice_ListsRestoresAndCaptures_RefusalShowsPopup()
        {
            using (var app = new App("PRIRARIX_SCREENS=Left,Right"))
            {
                // The saved choice Right is restored at start-up; the dropdown marks the selected
                // item in brackets.
                File.WriteAllText(Path.Combine(app.Data, "playerprefs.json"), "{\"sharingScreenDeviceName\": \"Right\"}");
                app.Start().Until("Controls/ScreensDropdown: Left | [Right]");
                app.Guest();
                app.Send("click Controls/ScreenButton");
                app.Until("Screen/Picture: picture 1920x1080 Right");
                app.Send("choose Controls/ScreensDropdown Left");
                // Choosing another screen saves it and switches the capture to it.
                Assert.True(H.Poll(() => (string)H.Read(app.Data, "playerprefs.json")["sharingScreenDeviceName"] == "Left"), "choice not saved");
                app.Until("Controls/ScreensDropdown: [Left] | Right", "Screen/Picture: picture 1920x1080 Left");
            }
            using (var app = new App("PRIRARIX_SCREEN_CAPTURE=0"))
            {
                // PRIRARIX_SCREEN_CAPTURE=0 makes capture fail, which shows an error popup.
                app.Start().Until("Popups/Error/Text: Failed to capture the screen.");
            }
            // Agora lists a window but no screen: nothing is captured or saved.
            using (var app = new App("PRIRARIX_SCREENS="))
            {
                app.Start().WaitOutput("Screen id (0) is invalid");
                // The ?. read covers a missing prefs file as well as a missing key.
                Assert.Null(H.Read(app.Data, "playerprefs.json")?["sharingScreenDeviceName"]);
            }
        }

        [Fact]
        public void ShareVideoAndAudio_OnAndOff()
        {
            using (var app = new App())
            {
                app.Start().Connect();
                string uid = app.Uid;
                app.Until("Sharing screen: on", "Sharing audio: on", "[Stop sharing screen] Controls/MuteVideoButton", "[Stop sharing audio] Controls/MuteAudioButton");
                app.Send("click Controls/MuteVideoButton");
                // Stopping the screen share also reports audio off and swaps the audio button for
                // MuteHalfAudioButton. The record's video flag becomes false.
                string s = app.Until("Sharing screen: off", "Sharing audio: off", "[Share screen] Controls/UnmuteVideoButton", "[Stop sharing audio] Controls/MuteHalfAudioButton");
                Assert.DoesNotContain("] Controls/MuteVideoButton", s);
                Assert.True(H.Poll(() => (bool)app.Doc(H.UserDoc(uid))["isSharingVideo"] == false));
                // That button turns audio sharing off in the record and offers Share audio.
                app.Send("click Controls/MuteHalfAudioButton");
                app.Until("[Share audio] Controls/UnmuteAudioButton");
                Assert.True(H.Poll(() => (bool)app.Doc(H.UserDoc(uid))["isSharingAudio"] == false));
                // Turning the screen share back on leaves audio off until its own button is
                // pressed.
                app.Send("click Controls/UnmuteVideoButton");
                app.Until("Sharing screen: on", "Sharing audio: off");
                app.Send("click Controls/UnmuteAudioButton");
                app.Until("Sharing screen: on", "Sharing audio: on");
                Assert.True(H.Poll(() => (bool)app.Doc(H.UserDoc(uid))["isSharingAudio"] && (bool)app.Doc(H.UserDoc(uid))["isSharingVideo"]));
            }
        }

        [Fact]
        public void OutputAudioDevice_FilteredSavedAndLoopedBack_PopupsWhenMissing()
        {
            using (var app = new App("PRIRARIX_PLAYBACK_DEVICES=Default Output,Studio Speakers,PrirarixAudio,USB DAC"))
            {
                File.WriteAllText(Path.Combine(app.Data, "playerprefs.json"), "{\"sharingAudioDeviceName\": \"USB DAC\"}");
                // Of the four devices only PrirarixAudio and USB DAC are listed, and the saved USB
                // DAC is selected.
                app.Start().Until("Controls/OutputDevicesDropdown: PrirarixAudio | [USB DAC]");
                app.Connect();
                // Connecting enables loopback recording on the selected device. Choosing another
                // device enables it there instead.
                app.WaitOutput("Enable loopback recording for device \"USB DAC\" result 0 (OK)");
                int mark = app.Output.Length;
                app.Send("choose Controls/OutputDevicesDropdown PrirarixAudio");
                app.WaitOutput("Enable loopback recording for device \"PrirarixAudio\" result 0 (OK)", mark);
                app.Until("Controls/OutputDevicesDropdown: [PrirarixAudio] | USB DAC\n");
                // The new choice is in playerprefs.json once the program has stopped.
                app.Stop();
                Assert.Equal("PrirarixAudio", (string)H.Read(app.Data, "playerprefs.json")["sharingAudioDeviceName"]);
            }
            using (var app = new App("PRIRARIX_PLAYBACK_DEVICES=Headphones"))
            {
                // Without a PrirarixAudio device the driver error appears and the only device
                // listed stays selected.
                string s = app.Start().Until("Popups/Error/Text: Cannot find the PrirarixAudio audio driver installed on your system");
                Assert.Contains("Controls/OutputDevicesDropdown: [Headphones]", s);
            }
            using (var app = new App("PRIRARIX_PLAYBACK_DEVICES="))
            {
                // With no playback devices at all, both errors appear.
                app.Start().Until("Did not find any output audio devices. Please reinstall the application", "Cannot find the PrirarixAudio audio driver");
            }
        }

        [Fact]
        public void Refresh_RebuildsScreensDevicesAndButtons()
        {
            using (var app = new App())
            {
                app.Start().Guest();
                // Refresh rebuilds the lists but keeps the chosen screen and reselects
                // PrirarixAudio.
                app.Send("choose Controls/ScreensDropdown Screen 2");
                app.Until("Controls/ScreensDropdown: Screen 1 | [Screen 2]");
                int mark = app.Output.Length;
                app.Send("click Controls/RefreshButton");
                app.WaitOutput("Selecting PrirarixAudio", mark);
                string s = app.Until("[Refresh] Controls/RefreshButton\n");
                Assert.Contains("Controls/ScreensDropdown: Screen 1 | [Screen 2]\n", s);
                Assert.Contains("Controls/OutputDevicesDropdown: [PrirarixAudio] | Headphones\n", s);
                Assert.Contains("[Waiting for room] Controls/WaitingButton", s);
            }
        }

        [Fact]
        public void ScreenDisplay_ShowsTheCapturedFrame_TheTabReturnsToIt()
        {
            using (var app = new App("PRIRARIX_SCREEN_SIZE=640x360"))
            {
                app.Start().Guest();
                app.Send("click Controls/ScreenButton");
                // Leaving the Screen panel and coming back through its tab shows the picture at
                // the capture size again.
                app.Until("open panel: Screen", "Screen/Picture: picture 640x360", "[Screen] Controls/ScreenSelectedButton");
                app.Send("click Controls/ProfileButton");
                app.Until("open panel: Profile", "[Screen] Controls/ScreenButton");
                app.Send("click Controls/ScreenButton");
                app.Until("open panel: Screen", "Screen/Picture: picture 640x360");
            }
        }

        /// <summary>
        /// Walks JPEG segments from just after the FF D8 marker and returns {width, height} from
        /// the first SOF0 to SOF3 frame header. Each segment is FF, a marker byte, and a big-endian
        /// length that counts itself. The header stores height at bytes 5 and 6 and width at bytes
        /// 7 and 8. Returns null on a byte out of step, or when the data ends first.
        /// </summary>
        private static int[] JpegSize(byte[] jpeg)
        {
            for (int i = 2; i + 8 < jpeg.Length;)
            {
                if (jpeg[i] != 0xFF) return null;
                byte marker = jpeg[i + 1];
                if (marker >= 0xC0 && marker <= 0xC3) return new[] { jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6] };
                // Skips the marker's two bytes plus the segment length, landing on the next FF.
                i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]);
            }
            return null;
        }

        /// <summary>A receiver in the program's network namespace: joins ROOM, prints what it gets.</summary>
        private static string Receive(App app, string room)
        {
            // The script loads ws from argv[2] and connects to the program's WebSocket port. It
            // sends "join ROOM" on open and exits when the socket closes. A binary message is
            // printed as "frame " plus base64 and ends the run. A text message is printed and
            // closes the socket, except in room "Room".
            string script = Path.Combine(app.Dir, "receiver.js");
            File.WriteAllText(script, "const W=require(process.argv[2]);const w=new W('ws://127.0.0.1:'+process.argv[3]);" +
                "w.on('open',()=>w.send('join '+process.argv[4]));w.on('close',()=>process.exit(0));" +
                "w.on('message',(d,b)=>{if(b){console.log('frame '+d.toString('base64'));process.exit(0);}console.log(''+d);if(process.argv[4]!=='Room')w.close();});");
            return Run("nsenter", $"-t {app.Pid} -n node {script} {Path.Combine(H.Top, "stubs/fmwebsocket/node_modules/ws")} {app.WsPort} {room}");
        }

        private static string Run(string file, string args)
        {
            // Output is read asynchronously before waiting, so a full pipe cannot block the child.
            // After 60 seconds the child is killed and whatever it printed is returned.
            var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = p.StandardOutput.ReadToEndAsync();
            if (!p.WaitForExit(60000)) p.Kill();
            return output.Result;
        }

        private static byte[] Frame(string received)
        {
            // Takes the first "frame " line and decodes its base64 payload. When there is none,
            // the test fails with everything received.
            string line = received.Split('\n').FirstOrDefault(l => l.StartsWith("frame "));
            Assert.True(line != null, "no frame: " + received);
            return Convert.FromBase64String(line.Substring(6).Trim());
        }

        [Fact]
        public void Stream_FramesReachTheRoomAtTheScaledSize_ServerRestartsOnAnErrorLine_EndsWithTheProgram()
        {
            // A 2160x1440 screen is expected to be streamed scaled to 1760x1172.
            using (var app = new App("PRIRARIX_SCREEN_SIZE=2160x1440"))
            {
                app.Start().Connect();
                app.WaitOutput("FMWebSocket: joined room Room");
                byte[] frame = Frame(Receive(app, "Room"));
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, frame.Take(2));
                Assert.Equal(new[] { 1760, 1172 }, JpegSize(frame));

                int mark = app.Output.Length;
                // A client joining room Error is answered "joined Error", after which the program
                // restarts its web server.
                Assert.Contains("joined Error", Receive(app, "Error"));
                app.WaitOutput("Restarting web app server", mark);
                // The inner WaitOutput returns where "started on" was found and serves as the mark
                // for the outer one, so the rejoin must follow the restart.
                app.WaitOutput("FMWebSocket: joined room Room", app.WaitOutput("fmwebsocket started on", mark));
                Assert.Equal(new[] { 1760, 1172 }, JpegSize(Frame(Receive(app, "Room"))));
                // After the restart, frames keep the scaled size and the address is published
                // again.
                Assert.True(H.Poll(() => (string)app.Doc(H.UserDoc(app.Uid))["sharingScreenIp"] == "127.0.0.1"), "address not published again");

                // ss in the same namespace lists listeners; the regex captures the pid of the node
                // process on the WebSocket port.
                var server = Regex.Match(Run("nsenter", $"-t {app.Pid} -n ss -ltnp"), $@":{app.WsPort}\s.*""node"",pid=(\d+)");
                Assert.True(server.Success, "no server listening");
                app.Stop();
                // Once the program stops, that pid's /proc entry must disappear within 20 seconds.
                Assert.True(H.Poll(() => !Directory.Exists("/proc/" + server.Groups[1].Value), 20), "the streaming server outlived the program");
            }
        }

        [Fact]
        public void FileSharing_UploadOpenClearAndBack()
        {
            string dir = H.TempDir();
            string a = Path.Combine(dir, "notes.txt"), b = Path.Combine(dir, "data.bin");
            File.WriteAllText(a, "hello room");
            File.WriteAllBytes(b, Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray());
            using (var app = new App("PRIRARIX_ZENITY=" + Path.Combine(dir, "zenity.sh")))
            {
                // The picker script prints both paths joined by "|", the form in which the program
                // receives the chosen files.
                File.WriteAllText(Path.Combine(dir, "zenity.sh"), $"#!/bin/sh\necho '{a}|{b}'\n");
                Process.Start("chmod", "+x " + Path.Combine(dir, "zenity.sh")).WaitForExit();
                app.Start().Connect("Team");
                app.Send("click Controls/FilesButton");
                app.Until("open panel: Files", "[Files] Controls/FilesSelectedButton");
                string cloud = Path.Combine(app.Fire, "storage/your-project-id.appspot.com/Release/SharedFiles/Team");
                // A failed upload is left out of the list.
                Directory.CreateDirectory(Path.Combine(cloud, "data.bin"));
                app.Send("click Files/UploadButton");
                // Only notes.txt is listed because a directory blocks data.bin's cloud path; the
                // busy indicator still clears.
                app.Until($"Popups/Info/Text: Files uploaded: {a}\n", "busy indicator: hidden");
                Directory.Delete(Path.Combine(cloud, "data.bin"));
                app.Send("click Popups/Info/OKButton", "click Files/UploadButton");
                // With the directory removed, both files upload and are listed comma-separated in
                // order.
                app.Until($"Popups/Info/Text: Files uploaded: {a}, {b}");
                Assert.Equal("hello room", File.ReadAllText(Path.Combine(cloud, "notes.txt")));
                Assert.Equal(File.ReadAllBytes(b), File.ReadAllBytes(Path.Combine(cloud, "data.bin")));
                // Each upload writes a metadata document named after the file, holding its name,
                // cloud path and timestamp.
                JObject meta = app.Doc("firestore/Release/SharedFiles/RoomMetadata/Team/FileMetadata/notes.txt.json");
                Assert.Equal("notes.txt", (string)meta["fileName"]);
                Assert.Equal("/Release/SharedFiles/Team/notes.txt", (string)meta["cloudFilePath"]);
                Assert.NotNull(meta["timestamp"]);

                string local = Path.Combine(app.Data, "UserData", "SharedFiles");
                int mark = app.Output.Length;
                app.Send("click Popups/Info/OKButton", "click Files/OpenFolderButton");
                // The folder button opens the local SharedFiles folder under UserData.
                app.WaitOutput("open: " + local, mark);

                // Uploaded files are also synced into that local folder.
                Assert.True(H.Poll(() => File.Exists(Path.Combine(local, "notes.txt"))), "synced copy");
                app.Send("click Files/ClearCloudButton");
                // Clearing asks for confirmation. Confirming deletes the cloud files, their
                // metadata and the local copies.
                app.Until("[Delete] Popups/Confirm/OKButton", "[Cancel] Popups/Confirm/CancelButton", "Delete all room files from cloud storage?");
                app.Send("click Popups/Confirm/OKButton");
                Assert.True(H.Poll(() => !Directory.Exists(cloud) || Directory.GetFiles(cloud).Length == 0), "cloud files left");
                Assert.True(H.Poll(() => !Directory.Exists(Path.Combine(app.Fire, "firestore/Release/SharedFiles/RoomMetadata/Team/FileMetadata"))
                    || Directory.GetFiles(Path.Combine(app.Fire, "firestore/Release/SharedFiles/RoomMetadata/Team/FileMetadata")).Length == 0), "metadata left");
                Assert.True(H.Poll(() => Directory.GetFiles(local).Length == 0), "local copies left");
                app.Until("busy indicator: hidden");
                app.Send("click Files/BackButton");
                app.Until("open panel: Profile");
            }
        }

        [Fact]
        public void SharedFilesSync_AddedChangedAndRemovedFiles_FolderEmptiedAtStart()
        {
            using (var app = new App())
            {
                string local = Path.Combine(app.Data, "UserData", "SharedFiles");
                Directory.CreateDirectory(local);
                File.WriteAllText(Path.Combine(local, "stale.txt"), "old");
                app.Start().Connect("Sync");
                // A file already in the local SharedFiles folder is gone once the program has
                // started and connected.
                Assert.False(File.Exists(Path.Combine(local, "stale.txt")));

                string stored = Path.Combine(app.Fire, "storage/your-project-id.appspot.com/Release/SharedFiles/Sync/plan.txt");
                string meta = "firestore/Release/SharedFiles/RoomMetadata/Sync/FileMetadata/plan.txt.json";
                // Shares plan.txt as a VR client would: it writes the stored file first, then
                // metadata carrying the given timestamp.
                Action<string, string> vrShares = (text, time) =>
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(stored));
                    File.WriteAllText(stored, text);
                    app.Edit(meta, m => { m["fileName"] = "plan.txt"; m["cloudFilePath"] = "/Release/SharedFiles/Sync/plan.txt"; m["timestamp"] = new JObject { ["$timestamp"] = time }; });
                };
                vrShares("first", "2025-01-31T12:00:00Z");
                string copy = Path.Combine(local, "plan.txt");
                Assert.True(H.Poll(() => File.Exists(copy) && File.ReadAllText(copy) == "first"), "added file not downloaded");
                // A later timestamp with new content makes the copy download again.
                vrShares("second", "2025-01-31T12:05:00Z");
                Assert.True(H.Poll(() => File.Exists(copy) && File.ReadAllText(copy) == "second"), "changed file not downloaded");
                // Deleting only the metadata removes the local copy.
                File.Delete(Path.Combine(app.Fire, meta));
                Assert.True(H.Poll(() => !File.Exists(copy)), "removed file kept");
            }
        }

        [Fact]
        public void Popups_OverADimmedBackground_ConfirmsTwoButtons_BusyIndicatorWhileHeld()
        {
            using (var app = new App("PRIRARIX_PLAYBACK_DEVICES="))
            {
                Account(app, "u19", "kim@example.com", "kimpass12");
                // With no playback devices, two error popups queue over a dimmed background.
                string s = app.Start().Until("Did not find any output audio devices", "Cannot find the PrirarixAudio audio driver", Dimmed);
                app.Send("click Popups/Error/OKButton");
                // After the first OK exactly one error text remains, still dimmed.
                s = app.Until(x => x.Split(new[] { "Popups/Error/Text" }, StringSplitOptions.None).Length == 2);
                Assert.Contains(Dimmed, s);
                app.Send("click Popups/Error/OKButton");
                // After the second OK no popup text and no dimming remain.
                app.Until(x => !x.Contains("Popups/") && !x.Contains("dimmed background"));

                app.Send("click SignIn/LoginButton", "type Login/EmailField kim@example.com", "type Login/PasswordField kimpass12");
                app.Until("Login/PasswordField: \"*********\"");
                // Holding the lock keeps the login pending: busy indicator shown and the Login
                // panel still open.
                using (var hold = HoldLock(app))
                {
                    app.Send("click Login/LoginButton");
                    app.Until("busy indicator: shown", "open panel: Login");
                    hold.Unlock(0, 1);
                }
                app.Until("open panel: Profile", "busy indicator: hidden");

                app.Send("click Profile/AvatarButton");
                s = app.Until(Dimmed, "[Open Link] Popups/Confirm/OKButton", "[Cancel] Popups/Confirm/CancelButton", "Popups/Confirm/HeaderText: Confirm");
                int mark = app.Output.Length;
                // Cancel closes the confirm popup and opens no link.
                app.Send("click Popups/Confirm/CancelButton");
                app.Until(x => !x.Contains(Dimmed));
                Assert.DoesNotContain("OpenURL", app.Output.Substring(mark));
            }
        }

        [Fact]
        public void LogOverlay_ErrorsAppended_SpaceDimsOrShows_NotWhileTyping()
        {
            using (var app = new App())
            {
                string s = app.Start().Guest();
                // The log overlay is present but dimmed from the start.
                Assert.Contains("log overlay (dimmed):", s);
                // A 70-character room name is refused by Agora as InvalidChannelName.
                app.SetRoom(new string('L', 70));
                app.Until("[Connect] Controls/ConnectButton");
                app.Send("click Controls/ConnectButton");
                s = app.Until("Popups/Info/Text: Cannot connect because InvalidChannelName");
                // The error is appended to the overlay with an [hh:mm:ss] time stamp.
                app.Until(x => Regex.IsMatch(x, @"log overlay \(dimmed\):\n  \[\d\d:\d\d:\d\d\] LogCanvas: Error: .*Cannot connect to agora with reason: InvalidChannelName"));
                // Space toggles the overlay between shown and dimmed.
                app.Send("click Popups/Info/OKButton", "key Space");
                app.Until("log overlay (shown):");
                app.Send("key Space");
                app.Until("log overlay (dimmed):");
                // While a text field has focus, Space goes into the field and the overlay stays
                // dimmed.
                app.Send("type Profile/NicknameField Typing", "key Space", "wait 1");
                s = app.Show();
                Assert.Contains("focus: Profile/NicknameField", s);
                Assert.Contains("log overlay (dimmed):", s);
            }
        }

        [Fact]
        public void TabAndShiftTab_MoveBetweenFields()
        {
            using (var app = new App())
            {
                app.Start().Until("open panel: SignIn");
                app.Send("click SignIn/LoginButton");
                // Opening Login focuses the email field; Tab moves forward and Shift+Tab moves
                // back.
                app.Until("focus: Login/EmailField");
                app.Send("key Tab");
                app.Until("focus: Login/PasswordField");
                app.Send("key Tab shift");
                app.Until("focus: Login/EmailField");
            }
        }

        [Fact]
        public void Tooltip_ShowsAfterResting_HidesAfterLeaving_StaysWhileOnIt()
        {
            const string tip = "Controls/RefreshButton/Tooltip: Lists the screens and audio devices again";
            using (var app = new App())
            {
                Assert.DoesNotContain(tip, app.Start().Guest());
                var clock = Stopwatch.StartNew();
                app.Send("hover Controls/RefreshButton");
                app.Until(tip);
                // The tooltip appears only after resting on the button for about half a second.
                Assert.True(clock.Elapsed.TotalSeconds >= 0.45, "shown after " + clock.Elapsed.TotalSeconds + " s");
                // Moving onto the tooltip itself keeps it up for at least 1.5 seconds.
                app.Send("hover Controls/RefreshButton/Tooltip", "wait 1.5");
                Assert.Contains(tip, app.Show());
                app.Send("unhover Controls/RefreshButton/Tooltip");
                app.Until(x => !x.Contains(tip));
                app.Send("hover Controls/RefreshButton");
                app.Until(tip);
                app.Send("unhover Controls/RefreshButton");
                app.Until(x => !x.Contains(tip));
            }
        }

        [Fact]
        public void DropdownList_IsAtLeast200High()
        {
            using (var app = new App())
            {
                app.Start().Guest();
                app.Send("click Controls/ScreensDropdown");
                app.Until("Dropdown List: list open, 200 high");
            }
        }

        [Fact]
        public void MultiplayerConnection_RefusesAMissingRoom_AnotherVersion_AnAgoraRefusal_AndAFailedPresenceWrite()
        {
            using (var app = new App())
            {
                app.Start().Guest();
                string uid = app.Uid;
                // A room that does not exist is refused with a popup, and the stale room name is
                // cleared from the record.
                app.EditUser(u => { u["roomName"] = "Gone"; u["roomVersion"] = "0.0.1"; });
                app.Until("[Connect] Controls/ConnectButton");
                app.Send("click Controls/ConnectButton");
                app.Until("Popups/Info/Text: Cannot join the room. It has been removed or is unavailable.", "open panel: Profile");
                Assert.True(H.Poll(() => (string)app.Doc(H.UserDoc(uid))["roomName"] == ""), "stale room name kept");
                app.Send("click Popups/Info/OKButton");
                app.Until("[Waiting for room] Controls/WaitingButton", "Connection: disconnected");

                // A room whose version differs from the program's is refused.
                app.SetRoom("Old", "0.0.0");
                app.Until("[Connect] Controls/ConnectButton");
                app.Send("click Controls/ConnectButton");
                app.Until("Popups/Info/Text: The version of this application does not match the version of your VR app.");
                app.Send("click Popups/Info/OKButton");
                app.EditUser(u => u["roomName"] = "");
                app.Until("[Waiting for room] Controls/WaitingButton");

                // "*" is not allowed in an Agora channel name, so Connect fails with
                // InvalidChannelName and writes no presence entry.
                app.SetRoom("Bad*Name");
                app.Until("[Connect] Controls/ConnectButton");
                app.Send("click Controls/ConnectButton");
                string s = app.Until("Popups/Info/Text: Cannot connect because InvalidChannelName", "[Connect] Controls/ConnectButton");
                Assert.Contains("Connection: disconnected", s);
                Assert.Null(app.Db("Release.rooms.Old.players"));

                // Agora joins, then the presence entry cannot be written: the Agora channel is left.
                app.Send("click Popups/Info/OKButton");
                app.SetRoom("Lab");
                app.Until("[Connect] Controls/ConnectButton");
                // Replacing the tmp directory with a file makes the database write fail.
                Directory.Delete(Path.Combine(app.Fire, "tmp"), true);
                File.WriteAllText(Path.Combine(app.Fire, "tmp"), "");
                int mark = app.Output.Length;
                app.Send("click Controls/ConnectButton");
                // The inner wait finds the database error, and its position is the mark for the
                // outer wait, so leaving the channel must come after it.
                app.WaitOutput("state CONNECTION_STATE_DISCONNECTED, reason CONNECTION_CHANGED_LEAVE_CHANNEL", app.WaitOutput("Cannot connect to Database", mark));
            }
        }
    }
}
