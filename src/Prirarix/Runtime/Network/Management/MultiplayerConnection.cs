/*
 * Joins and leaves a shared room through two backends, an Agora channel and a Firebase database
 * room, and exposes IsConnected, RoomName and progress events to the UI. Connect, DisconnectAsync
 * and CheckConnectionAsync all take the same one-slot SemaphoreSlim, so they never overlap and
 * each sees a settled IsConnected. Disconnection is triggered by a database service event, by a
 * room change in user data, by a 5-second health check and on regaining focus, and each of these
 * routes goes through the fire-and-forget Disconnect. Each disconnect and each application quit
 * stores a quit time, and Connect waits until 7 seconds have passed since it.
 */
using Atils.Runtime.Extensions;
using EasyButtons;
using Prirarix.Runtime.Agora;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using System;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.Network.Management
{
    public class MultiplayerConnection : MonoBehaviour
    {
        [Inject] private PrirarixAppSettings _prirarixAppSettings;
        [Inject] private FirebaseDatabaseService _firebaseDatabaseService;
        [Inject] private AgoraManager _agoraManager;
        [Inject] private PopupPanel _popupPanel;

        public event Action OnConnectionProcessStartedEvent;
        public event Action OnDisconnectionProcessStartedEvent;
        public event Action OnConnectionProcessInterruptedEvent;
        public event Action<bool> OnConnectionStateChangedEvent;
        public event Action<string> OnConnectedEvent;

        public bool IsConnected { get; private set; }
        public string RoomName { get; private set; } = string.Empty;

        /// <summary>
        /// Initial and maximum count are both 1, so only one connect, disconnect or check runs at a
        /// time. Each holder releases the lock in finally, so an exception still frees it.
        /// </summary>
        private readonly SemaphoreSlim ConnectionAsyncLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Only Connect's cooldown loop polls this token, and OnDestroy is the only place that
        /// cancels it.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();

        private void OnEnable()
        {
            UserDataChangeTracker.OnUserDataChangedEvent += OnUserDataChanged;
            _firebaseDatabaseService.OnShouldDisconnectFromMultiplayerEvent += Disconnect;
        }

        private void OnDisable()
        {
            UserDataChangeTracker.OnUserDataChangedEvent -= OnUserDataChanged;
            _firebaseDatabaseService.OnShouldDisconnectFromMultiplayerEvent -= Disconnect;
        }

        private void OnUserDataChanged(UserData userData)
        {
            // Leaves the room when user data names a different room than the one joined. For
            // example, a change from "A" to "B" while connected to "A" triggers Disconnect.
            if (IsConnected && userData.RoomName != RoomName)
            {
                Disconnect();
            }
        }

        private void OnDestroy()
        {
            _cancellationTokenSource.Cancel();
        }

        [Button(Mode = ButtonMode.EnabledInPlayMode)]
        public async Task<bool> Connect(string roomName = "", string roomPassword = "")
        {
            // Waits behind any disconnect or health check that is already running.
            await ConnectionAsyncLock.WaitAsync();

            try
            {
                LogSystem.Log("Multiplayer connect");
                
                // A repeated call while connected returns true and raises no events.
                if (IsConnected)
                {
                    LogSystem.LogWarning("Already connected to server");
                    return IsConnected;
                }

                OnConnectionProcessStartedEvent?.Invoke();

                // Polls every 500 ms until CanJoinMultiplayer allows it. For example, with a quit
                // stored at second 100 and Connect called at second 103, the loop keeps waiting
                // until second 107.
                while (!CanJoinMultiplayer())
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500));

                    // Checked only after each delay, so cancellation returns false without raising
                    // the interrupted event.
                    if (_cancellationTokenSource.Token.IsCancellationRequested)
                    {
                        return IsConnected = false;
                    }
                }

                // An empty or whitespace room name falls back to the static RoomNameWithoutDots
                // setting and a fixed password.
                if (roomName.IsNullOrEmptyOrWhiteSpace())
                {
                    roomName = PrirarixAppSettings.RoomNameWithoutDots;
                    roomPassword = "enter_only_from_quick_connect_button";
                }

                // Checks run in this order: the room exists, the versions match, Agora joins, then
                // the database joins. Each failure shows a popup, raises the interrupted event and
                // returns false.
                if (!await _firebaseDatabaseService.IsRoomExistOnConnection(roomName))
                {
                    _popupPanel.CreatePopup(PopupType.Info, "Cannot join the room. It has been removed or is unavailable. You need to create a room or join an already existing one from your VR app.");
                    OnConnectionProcessInterruptedEvent?.Invoke();
                    return IsConnected = false;
                }

                // The version check runs only when user data can be read. If it cannot, the check
                // is skipped.
                if (UserDataChangeTracker.TryGetUserData(out UserData userData) && userData.RoomVersion != _prirarixAppSettings.MultiplayerVersion)
                {
                    _popupPanel.CreatePopup(PopupType.Info, "The version of this application does not match the version of your VR app. Please update your PC and VR apps to the latest versions.");
                    OnConnectionProcessInterruptedEvent?.Invoke();
                    return IsConnected = false;
                }

                // Agora is joined before the database room, so a database failure below has to
                // leave Agora again.
                AgoraJoinChannelResult agoraResult = _agoraManager.Connect(roomName);

                if (!agoraResult.Ok)
                {
                    _popupPanel.CreatePopup(PopupType.Info, $"Cannot connect because {agoraResult.ShutdownReason}");
                    LogSystem.LogError($"Cannot connect to agora with reason: {agoraResult.ShutdownReason}. Disconnecting.");
                    OnConnectionProcessInterruptedEvent?.Invoke();
                    Disconnect();
                    return IsConnected = false;
                }

                OperationResult operationResult = await _firebaseDatabaseService.ConnectToRoom(roomName);

                if (!operationResult.IsSuccess)
                {
                    _popupPanel.CreatePopup(PopupType.Info, "Cannot connect because " + operationResult.Message);
                    LogSystem.LogError("Cannot connect to Database with reason: " + operationResult.Message + ". Disconnecting.");
                    OnConnectionProcessInterruptedEvent?.Invoke();
                    // Left here, since a queued Disconnect returns early while IsConnected is false.
                    _agoraManager.Disconnect();
                    return IsConnected = false;
                }

                // RoomName is set before IsConnected and before the events, so handlers read the
                // new room and state.
                RoomName = roomName;
                IsConnected = true;
                OnConnectedEvent?.Invoke(roomName);
                OnConnectionStateChangedEvent?.Invoke(IsConnected);
                return IsConnected;
            }
            finally
            {
                ConnectionAsyncLock.Release();
            }
        }

        public void Disconnect()
        {
            // Returns at once. DisconnectAsync then waits for the lock, so calling this while the
            // lock is held, as CheckConnectionAsync does, does not deadlock. The disconnect simply
            // runs after the lock is released.
            DisconnectAsync().Except();
        }

        [Button(Mode = ButtonMode.EnabledInPlayMode)]
        private async Task DisconnectAsync()
        {
            await ConnectionAsyncLock.WaitAsync();

            try
            {
                // Makes repeated or queued disconnects do nothing beyond logging a warning.
                if (!IsConnected)
                {
                    LogSystem.LogWarning("Already not connected to server");
                    return;
                }

                OnDisconnectionProcessStartedEvent?.Invoke();

                // Cleared first, so a room change reported during teardown is compared against an
                // empty name.
                RoomName = string.Empty;

                // Stamps the time so the next Connect waits out the 7-second cooldown.
                SaveQuitTime();

                // Agora is left synchronously, then the database room is awaited. IsConnected
                // stays true until both steps finish.
                _agoraManager.Disconnect();
                await _firebaseDatabaseService.DisconnectFromRoom();

                IsConnected = false;

                OnConnectionStateChangedEvent?.Invoke(IsConnected);
            }
            finally
            {
                ConnectionAsyncLock.Release();
            }
        }

        private void OnApplicationFocus(bool focus)
        {
            if (focus)
            {
                CheckConnection();
            }
        }

        private void Start()
        {
            // The first check runs after 5 seconds and then repeats every 5 seconds.
            InvokeRepeating(nameof(CheckConnection), 5, 5);
        }

        private void CheckConnection()
        {
            CheckConnectionAsync().Except();
        }

        private async Task CheckConnectionAsync()
        {
            await ConnectionAsyncLock.WaitAsync();

            try
            {
                if (!IsConnected)
                {
                    return;
                }

                // Either backend dropping ends the whole session. For example, Agora still
                // connected with the database room lost still leads to a disconnect.
                bool isAgoraDisconnected = !_agoraManager.IsConnectedOrConnecting;
                bool isDatabaseDisconnected = !_firebaseDatabaseService.IsConnectedToRoom;
                if (isAgoraDisconnected || isDatabaseDisconnected)
                {
                    // This queues DisconnectAsync behind the lock held here, and it runs after the
                    // finally block releases that lock.
                    Disconnect();
                }
            }
            finally
            {
                ConnectionAsyncLock.Release();
            }
        }

        /// <summary>
        /// Stamps the quit time even when no room was joined, so a quick restart also waits out the
        /// cooldown.
        /// </summary>
        private void OnApplicationQuit()
        {
            SaveQuitTime();
        }

        private void SaveQuitTime()
        {
            long unixTimestampNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // Stored as a string of Unix seconds under "lastQuitTime", which CanJoinMultiplayer
            // reads back.
            PlayerPrefs.SetString("lastQuitTime", unixTimestampNow.ToString());
            PlayerPrefs.Save();
        }

        private bool CanJoinMultiplayer()
        {
            string lastQuitTimeUnixString = PlayerPrefs.GetString("lastQuitTime", string.Empty);

            // A missing or unparseable value falls through and allows joining at once.
            if (!string.IsNullOrEmpty(lastQuitTimeUnixString) && long.TryParse(lastQuitTimeUnixString, out long lastQuitTimeUnix))
            {
                long unixTimestampNow = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                long differenceTimeInSeconds = unixTimestampNow - lastQuitTimeUnix;

                // Requires at least 7 seconds. For example, a stored 1000 and a current 1005 give
                // 5, so joining is refused. A clock set earlier than the stored time gives a
                // negative difference and keeps refusing.
                bool canJoinMultiplayer = differenceTimeInSeconds >= 7;

                if (canJoinMultiplayer)
                {
                    LogSystem.Log($"Can join multiplayer, because of time difference: {differenceTimeInSeconds} seconds");
                    return canJoinMultiplayer;
                }
                else
                {
                    LogSystem.Log($"Cannot join multiplayer, because of time difference: {differenceTimeInSeconds} seconds");
                    return canJoinMultiplayer;
                }
            }

            return true;
        }
    }
}
