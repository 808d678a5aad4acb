/*
 * Keeps this client's presence entry in a Firebase Realtime Database room and turns changes to the
 * room's player list into join, leave and disconnect events. ConnectToRoom builds a RoomData that
 * points at rooms/<room>/players/<client id> under the deployment folder, writes the entry and
 * subscribes to player additions and removals; DisconnectFromRoom undoes this. A removal starts a
 * delay counter for that client, and a later addition of the same key cancels it, so only an
 * absence that lasts through the delay is reported. The async methods that touch Room or the
 * counters take RoomAsyncLock first, so their awaits never interleave. Firestore user fields are
 * reset depending on whether the paired client's entry is found in the room.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Firebase.Database;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using Zenject;
using Atils.Runtime.Extensions;
using UnityEngine;

namespace Prirarix.Runtime.FirebaseCore
{
    public class FirebaseDatabaseService : IDisposable
    {
        [Inject]
        private FirebaseAuthService _firebaseAuthService;

        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;

        /// <summary>
        /// A one-slot semaphore used as an async mutex. SemaphoreSlim is not reentrant, so code
        /// that holds it must not await another method that waits on it; this is why the reset
        /// helpers are started without awaiting.
        /// </summary>
        private readonly SemaphoreSlim RoomAsyncLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Null when not connected; set only in ConnectToRoom and cleared in ConnectToRoom's
        /// failure path and in DisconnectFromRoom.
        /// </summary>
        private RoomData Room;
        /// <summary>
        /// Pending leave timers keyed by the snapshot key under players. There is at most one per
        /// key, because each add or remove of a key stops and removes the old timer before a new
        /// one is stored.
        /// </summary>
        private Dictionary<string, DelayCounter> _clientDisconnectionDelayCounters = new Dictionary<string, DelayCounter>();

        public FirebaseDatabase Database { get; private set; }
        public bool IsConnectedToRoom => Room != null;
        public event Action OnShouldDisconnectFromMultiplayerEvent;
        public event Action<UserPresenceData> OnUserJoinedEvent;
        public event Action<UserPresenceData> OnUserLeftEvent;

        private const string ROOMS = "rooms";
        private const string PLAYERS = "players";


        public void Initialize()
        {
            Database = FirebaseDatabase.DefaultInstance;
            // Turns off the SDK's on-disk persistence, so no database data is kept on the device
            // between sessions.
            Database.SetPersistenceEnabled(false);

            // If user data is already available, its stored room is checked now; the subscription
            // below covers user data that arrives later.
            if (UserDataChangeTracker.TryGetUserData(out UserData userData) && !userData.RoomName.IsNullOrEmptyOrWhiteSpace())
            {
                CheckAndResetMultiplayerValuesAtStart(userData.RoomName).Except();
            }

            UserDataChangeTracker.OnGetUserDataFirstTimeEvent += OnGetUserDataFirstTime;

            // Started without awaiting; the loop has no exit and writes only while a room is
            // connected.
            DatabaseHeartbeat().Except();
        }

        /// <summary>
        /// Every 60 seconds while connected, writes the current UTC time as ISO 8601 round-trip
        /// text into this client's presence entry.
        /// </summary>
        private async Task DatabaseHeartbeat()
        {
            while (true)
            {
                // The wait happens before the lock is taken, so the lock is held only for the
                // write and not for the whole minute.
                await Task.Delay(60000);
                await RoomAsyncLock.WaitAsync();

                try
                {
                    if (IsConnectedToRoom == true)
                    {
                        string currentTime = DateTime.UtcNow.ToString("o");
                        await Room.UserReference.Child(UserPresenceData.LastLocalHeartbeatName).SetValueAsync(currentTime);
                    }
                }
                catch (Exception e)
                {
                    // A failed write is logged, and the next minute's write is still made.
                    Debug.LogException(e);
                }
                finally
                {
                    RoomAsyncLock.Release();
                }
            }
        }

        public void Dispose()
        {
            UserDataChangeTracker.OnGetUserDataFirstTimeEvent -= OnGetUserDataFirstTime;
            // Not awaited; the disconnect still queues on the lock like any other caller.
            DisconnectFromRoom().Except();
        }

        private void OnGetUserDataFirstTime(UserData userData)
        {
            if (!userData.RoomName.IsNullOrEmptyOrWhiteSpace())
            {
                CheckAndResetMultiplayerValuesAtStart(userData.RoomName).Except();
            }
        }

        /// <summary>
        /// Takes the lock, reads the room named in user data and passes the snapshot to the
        /// synchronous overload. A failed read yields a null or non-existent snapshot, which that
        /// overload ignores.
        /// </summary>
        private async Task CheckAndResetMultiplayerValuesAtStart(string roomName)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                if (roomName.IsNullOrEmptyOrWhiteSpace())
                {
                    return;
                }

                var roomSnapshotResult = await TryGetRoomSnapshot(roomName);
                CheckAndResetMultiplayerValuesAtStart(roomSnapshotResult.Output);
            }
            finally
            {
                RoomAsyncLock.Release();
            }

        }

        /// <summary>
        /// At start-up, if the room still lists the paired client id (the user id plus "_VR", for
        /// example abc_VR for user abc), the stored agoraStreamerUserId is cleared. A null or
        /// missing room, or one with no players node, leaves everything as it is.
        /// </summary>
        private void CheckAndResetMultiplayerValuesAtStart(DataSnapshot roomDataSnapshot)
        {
            UserDataChangeTracker.TryGetUserData(out UserData userData);

            if (roomDataSnapshot != null && roomDataSnapshot.Exists && roomDataSnapshot.HasChild(PLAYERS))
            {
                string pairedPlatformClientId = GetPairedPlatformClientId();

                if (roomDataSnapshot.Child(PLAYERS).HasChild(pairedPlatformClientId))
                {
                    // Not awaited: the caller holds RoomAsyncLock, so this call queues on the lock
                    // and runs after the lock is released.
                    TryResetAgoraStreamerUserId().Except();
                }
            }
        }

        /// <summary>
        /// At runtime the opposite check applies. A room that is null, missing, has no players node
        /// or lacks the paired client id triggers a full reset of the multiplayer values. For
        /// example, a failed read returns a null Output and lands in the else branch.
        /// </summary>
        private void CheckAndResetMultiplayerValuesAtRuntime(DataSnapshot roomDataSnapshot)
        {
            UserDataChangeTracker.TryGetUserData(out UserData userData);

            if (roomDataSnapshot != null && roomDataSnapshot.Exists && roomDataSnapshot.HasChild(PLAYERS))
            {
                string pairedPlatformClientId = GetPairedPlatformClientId();

                if (!roomDataSnapshot.Child(PLAYERS).HasChild(pairedPlatformClientId))
                {
                    // Queued on the lock rather than awaited, because callers already hold it.
                    ResetMultiplayerValues().Except();
                }
            }
            else
            {
                ResetMultiplayerValues().Except();
            }
        }

        /// <summary>
        /// Reads &lt;deployment folder&gt;/rooms/&lt;roomName&gt; once, and succeeds only when the
        /// snapshot exists. A missing room returns failure with the non-existent snapshot, while a
        /// blank name or a thrown read returns failure with a null Output, so callers must handle
        /// both.
        /// </summary>
        private async Task<OperationResultWithOutput<DataSnapshot>> TryGetRoomSnapshot(string roomName)
        {
            if (roomName.IsNullOrEmptyOrWhiteSpace())
            {
                return new OperationResultWithOutput<DataSnapshot>(false, "Room name cannot be empty", null);
            }

            var roomReference = Database.GetReference(FirebaseService.DEPLOYMENT_FOLDER).Child(ROOMS).Child(roomName);

            try
            {
                var snapshot = await roomReference.GetValueAsync();

                if (snapshot.Exists)
                {
                    return new OperationResultWithOutput<DataSnapshot>(true, snapshot);
                }

                return new OperationResultWithOutput<DataSnapshot>(false, "Snapshot does not exist", snapshot);
            }
            catch (Exception e)
            {
                return new OperationResultWithOutput<DataSnapshot>(false, e.Message, null);
            }
        }

        /// <summary>
        /// Resets the multiplayer fields of the tracked user data and uploads the whole dictionary
        /// with a merge. Nothing is uploaded when no user data is tracked.
        /// </summary>
        private async Task ResetMultiplayerValues()
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                if (UserDataChangeTracker.TryGetUserData(out UserData userData))
                {
                    userData.ResetMultiplayerValues();
                    await _firebaseFirestoreService.UploadUserData(userData.ToDictionary());
                }
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        private async Task TryResetAgoraStreamerUserId()
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                // Uploads only when a stale non-zero id is stored.
                if (UserDataChangeTracker.TryGetUserData(out UserData userData) && 
                    userData.AgoraStreamerUserId != 0)
                {
                    await _firebaseFirestoreService.UploadUserData("agoraStreamerUserId", 0);
                }
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        private async Task TryResetAgoraReceiverUserId()
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                if (UserDataChangeTracker.TryGetUserData(out UserData userData) && 
                    userData.AgoraReceiverUserId != 0)
                {
                    await _firebaseFirestoreService.UploadUserData("agoraReceiverUserId", 0);
                }
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        /// <summary>
        /// Fails without side effects if a room is already connected or no user data is tracked.
        /// Otherwise the RoomData constructor subscribes the handlers, the presence entry is
        /// written as JSON, and a server-side OnDisconnect removal is registered.
        /// </summary>
        public async Task<OperationResult> ConnectToRoom(string roomName)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                if (IsConnectedToRoom)
                {
                    return new OperationResult(false, "Already connected to Database");
                }

                if (!UserDataChangeTracker.TryGetUserData(out UserData userData))
                {
                    return new OperationResult(false, "User data is null. User may not be logged in");
                }

                // ChildAdded is raised for each child already under players as well as for later
                // ones, so existing players are reported as joined once subscribed.
                Room = new RoomData(this, roomName, userData);

                try
                {
                    var userPresenceDataJson = JsonUtility.ToJson(Room.UserPresenceData);
                    await Room.UserReference.SetRawJsonValueAsync(userPresenceDataJson);

                    // If the connection drops without DisconnectFromRoom, the server deletes the
                    // entry, and other clients see this as a ChildRemoved.
                    await Room.UserReference.OnDisconnect().RemoveValue();

                    return new OperationResult(true);
                }
                catch (Exception e)
                {
                    // Unsubscribes the handlers and removes the entry again; clearing Room lets a
                    // later ConnectToRoom proceed.
                    await Room.Dispose();
                    Room = null;
                    return new OperationResult(false, e.Message);
                }
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        /// <summary>
        /// Returns RoomData.Dispose's result, which is true only when the presence entry was
        /// removed. Room is cleared even if that removal failed.
        /// </summary>
        public async Task<OperationResult> DisconnectFromRoom()
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                if (IsConnectedToRoom)
                {
                    // Pending leave timers belong to the room being left.
                    foreach (DelayCounter delayCounter in _clientDisconnectionDelayCounters.Values)
                        delayCounter.StopDelayCounting();
                    _clientDisconnectionDelayCounters.Clear();
                    var operationResult = await Room.Dispose();
                    Room = null;
                    return operationResult;
                }
                return new OperationResult(false, "Tried to disconnect from Database but not connected");
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        /// <summary>
        /// Reports whether the room can be read and exists. When it cannot, the result is always
        /// null or non-existent, so the runtime check always falls through to
        /// ResetMultiplayerValues.
        /// </summary>
        public async Task<bool> IsRoomExistOnConnection(string roomName)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                var roomSnapshotResult = await TryGetRoomSnapshot(roomName);
                bool isRoomExist = roomSnapshotResult.IsSuccess && roomSnapshotResult?.Output != null && roomSnapshotResult.Output.Exists;

                if (!isRoomExist)
                {
                    CheckAndResetMultiplayerValuesAtRuntime(roomSnapshotResult.Output);
                }

                return isRoomExist;
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        /// <summary>
        /// Writes the given id into agoraStreamerUserId on the user's Firestore document.
        /// </summary>
        public async Task SetAgoraUserId(uint agoraUserId)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {                
                await _firebaseFirestoreService.UploadUserData("agoraStreamerUserId", agoraUserId);
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        /// <summary>
        /// Subscribed only while a room is connected. The async part checks Room again under the
        /// lock, because a disconnect may have run in between.
        /// </summary>
        private void OnUserDataChanged(UserData userData)
        {
            OnUserDataChangedAsync(userData).Except();
        }
        private async Task OnUserDataChangedAsync(UserData userData)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                if (Room == null)
                {
                    return;
                }

                var userPresenceData = new UserPresenceData(GetUserId(), userData.AgoraStreamerUserId);

                // Rewrites the presence entry only when UserPresenceData.Equals reports a
                // difference, so unrelated user-data changes cause no database write.
                if (Room.UserPresenceData == null || !Room.UserPresenceData.Equals(userPresenceData))
                {
                    Room.UserPresenceData = userPresenceData;
                    string userPresenceDataJson = JsonUtility.ToJson(userPresenceData);
                    await Room.UserReference.SetRawJsonValueAsync(userPresenceDataJson);
                }
            }
            finally
            {
                RoomAsyncLock.Release();
            }
        }

        /// <summary>
        /// SDK events are synchronous, so each handler starts its async part without awaiting; the
        /// lock then runs those parts one at a time.
        /// </summary>
        private void OnChildAdded(object sender, ChildChangedEventArgs args)
        {
            OnChildAddedAsync(sender, args).Except();
        }
        private void OnChildRemoved(object sender, ChildChangedEventArgs args)
        {
            OnChildRemovedAsync(sender, args).Except();
        }

        /// <summary>
        /// A key that comes back while its leave timer is pending cancels that timer, so a brief
        /// remove and re-add is never reported as a leave. Entries without JSON and the local
        /// client's own key (abc_PC for user abc) raise no join event.
        /// </summary>
        private async Task OnChildAddedAsync(object sender, ChildChangedEventArgs args)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                string clientId = args.Snapshot.Key;
            
                StopAndRemoveDisconnectionDelayCounter(clientId);
            
                UserPresenceData userPresenceData = TryGetUserPresenceData(args.Snapshot);
                if (userPresenceData == null || clientId == GetPlatformClientId())
                {
                    return;
                }
            
                OnUserJoinedEvent?.Invoke(userPresenceData);
            }
            finally
            {
                RoomAsyncLock.Release();
            } 
        }

        /// <summary>
        /// Cancels any earlier timer for the key and starts a DelayCounter with 5f. For this
        /// client's own key, the counter ends in OnShouldDisconnectFromMultiplayerEvent; for any
        /// other key, it ends in the leave handling. A node without JSON starts no counter.
        /// </summary>
        private async Task OnChildRemovedAsync(object sender, ChildChangedEventArgs args)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                string clientId = args.Snapshot.Key;
                StopAndRemoveDisconnectionDelayCounter(clientId);
                var userPresenceData = TryGetUserPresenceData(args.Snapshot);
                if (userPresenceData == null)
                {
                    return;
                }

                DelayCounter delayCounter = new DelayCounter();
                if (args.Snapshot.Key == GetPlatformClientId())
                {
                    delayCounter.StartDelayCounting(5f, OnLocalClientDisconnected);
                }
                else
                {
                    delayCounter.StartDelayCounting(5f, () => OnRemoteClientDisconnected(userPresenceData, args));
                }
                // Add cannot hit a duplicate key, because the counter for this key was removed a
                // few lines above.
                _clientDisconnectionDelayCounters.Add(args.Snapshot.Key, delayCounter);
            }
            finally
            {
                RoomAsyncLock.Release();
            } 
        }

        /// <summary>
        /// Does nothing for ids with no pending counter.
        /// </summary>
        private void StopAndRemoveDisconnectionDelayCounter(string clientId)
        {
            if (_clientDisconnectionDelayCounters.TryGetValue(clientId, out DelayCounter delayCounter))
            {
                delayCounter.StopDelayCounting();
                _clientDisconnectionDelayCounters.Remove(clientId);
            }
        }

        private void OnLocalClientDisconnected()
        {
            OnShouldDisconnectFromMultiplayerEvent?.Invoke();
        }

        private void OnRemoteClientDisconnected(UserPresenceData userPresenceData, ChildChangedEventArgs args)
        {
            OnRemoteClientDisconnectedAsync(userPresenceData, args).Except();
        }
        /// <summary>
        /// Called from the counter after the delay, so it takes the lock again. It raises the leave
        /// event and, when the key is the paired client id, re-reads the room; the runtime check
        /// then resets multiplayer values unless the paired key is listed again.
        /// </summary>
        private async Task OnRemoteClientDisconnectedAsync(UserPresenceData userPresenceData, ChildChangedEventArgs args)
        {
            await RoomAsyncLock.WaitAsync();

            try
            {
                OnUserLeftEvent?.Invoke(userPresenceData);

                if (args.Snapshot.Key == GetPairedPlatformClientId())
                {
                    // The room may have been disconnected while the counter ran; RoomReference is
                    // null after RoomData.Dispose.
                    if (Room != null && Room.RoomReference != null)
                    {
                        var roomSnapshotResult = await TryGetRoomSnapshot(Room.RoomReference.Key);
                        CheckAndResetMultiplayerValuesAtRuntime(roomSnapshotResult.Output);
                    }
                }
            }
            finally
            {
                RoomAsyncLock.Release();
            } 
        }

        /// <summary>
        /// A node without JSON content yields null, which both child handlers treat as nothing to
        /// report.
        /// </summary>
        private UserPresenceData TryGetUserPresenceData(DataSnapshot snapshot)
        {
            var userPresenceDataJson = snapshot.GetRawJsonValue();
            if (!userPresenceDataJson.IsNullOrEmptyOrWhiteSpace())
            {
                return JsonUtility.FromJson<UserPresenceData>(userPresenceDataJson);
            }
            return null;
        }

        /// <summary>
        /// This client's key under players: the signed-in user id plus "_PC".
        /// </summary>
        private string GetPlatformClientId()
        {
            return GetUserId() + GetClientIdPostfix();
        }

        private string GetPairedPlatformClientId()
        {
            return GetUserId() + GetPairedClientIdPostfix();
        }

        private string GetUserId()
        {
            return _firebaseAuthService.User.UserId;
        }
        private string GetClientIdPostfix()
        {
            return "_PC";
        }

        private string GetPairedClientIdPostfix()
        {
            return "_VR";
        }

        /// <summary>
        /// Holds the references for one connection and owns its subscriptions to player and
        /// user-data events, so disposing it detaches everything the connection attached.
        /// </summary>
        private class RoomData
        {
            private FirebaseDatabaseService _firebaseDatabaseService;

            public DatabaseReference RoomReference { get; private set; }
            public DatabaseReference PlayersReference { get; private set; }
            public DatabaseReference UserReference { get; private set; }
            public UserPresenceData UserPresenceData { get; set; }

            public RoomData(FirebaseDatabaseService firebaseDatabaseService, string roomName, UserData userData)
            {
                this._firebaseDatabaseService = firebaseDatabaseService;

                // For example, Release/rooms/<room>, with players below it and this client's
                // entry, such as players/abc_PC, below that.
                RoomReference = firebaseDatabaseService.Database.GetReference(FirebaseService.DEPLOYMENT_FOLDER).Child(ROOMS).Child(roomName);

                PlayersReference = RoomReference.Child(PLAYERS);
                UserReference = PlayersReference.Child(firebaseDatabaseService.GetPlatformClientId());
                UserPresenceData = new UserPresenceData(firebaseDatabaseService.GetUserId(), userData.AgoraStreamerUserId);

                PlayersReference.ChildAdded += firebaseDatabaseService.OnChildAdded;
                PlayersReference.ChildRemoved += firebaseDatabaseService.OnChildRemoved;
                // A static event, so this subscription outlives the object unless Dispose removes
                // it.
                UserDataChangeTracker.OnUserDataChangedEvent += firebaseDatabaseService.OnUserDataChanged;
            }

            /// <summary>
            /// Unsubscribes first, then removes this client's entry. The result is true only when
            /// that removal succeeds. UserReference is cleared either way, so a second call returns
            /// the not-connected failure.
            /// </summary>
            public async Task<OperationResult> Dispose()
            {
                UserDataChangeTracker.OnUserDataChangedEvent -= _firebaseDatabaseService.OnUserDataChanged;

                RoomReference = null;

                if (PlayersReference != null)
                {
                    PlayersReference.ChildAdded -= _firebaseDatabaseService.OnChildAdded;
                    PlayersReference.ChildRemoved -= _firebaseDatabaseService.OnChildRemoved;
                    PlayersReference = null;
                }

                if (UserReference != null)
                {
                    try
                    {
                        await UserReference.RemoveValueAsync();
                        return new OperationResult(true);
                    }
                    catch (Exception e)
                    {
                        return new OperationResult(false, e.Message);
                    }
                    finally
                    {
                        UserReference = null;
                    }
                }

                return new OperationResult(false, "Tried to disconnect from Database but not connected");
            }
        }
    }
}
