/*
 * Keeps local shared files in step with the current multiplayer room by listening to that room's
 * FileMetadata collection in Firestore. Connecting to a room starts the listener, and a
 * disconnect, a user logout or Dispose stops it. Each added or modified metadata document triggers
 * a download of the cloud file it points to. Each removed document deletes the local file of the
 * same name. Both actions go through LocalFilesManageService.
 */
using System;
using System.Threading.Tasks;
using Prirarix.Runtime.FileSharing;
using Firebase.Firestore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Utils.Extensions;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.FirebaseCore
{
    public class SharedFilesChangeTracker : IDisposable
    {
        [Inject]
        private FirebaseAuthService _firebaseAuthService;
        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;
        [Inject]
        private FirebaseStorageService _firebaseStorageService;
        [Inject]
        private MultiplayerConnection _multiplayerConnection;
        [Inject]
        private LocalFilesManageService _localFilesManageService;

        private ListenerRegistration _listener;
        /// <summary>
        /// Incremented by every StopListen. StartListenAsync captures it after its own StopListen
        /// and compares it again after the awaited token check. For example, a start captures 4 and
        /// a logout during the check bumps it to 5, so the start returns without attaching a
        /// listener.
        /// </summary>
        private int _listenVersion;

        [Inject]
        public void Construct()
        {
            // The logout event is static, so Dispose must unsubscribe or the static event keeps
            // this instance reachable.
            FirebaseAuthService.OnUserLoggedOutEvent += StopListen;
            _multiplayerConnection.OnConnectedEvent += OnConnected;
            _multiplayerConnection.OnConnectionStateChangedEvent += OnConnectionStateChanged;
        }

        public void Dispose()
        {
            FirebaseAuthService.OnUserLoggedOutEvent -= StopListen;
            _multiplayerConnection.OnConnectedEvent -= OnConnected;
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnConnectionStateChanged;
            
            StopListen();
        }

        private void OnConnectionStateChanged(bool isConnected)
        {
            if (!isConnected)
            {
                StopListen();
            }
        }

        private void OnConnected(string roomName)
        {
            StartListen(roomName);
        }

        private void StartListen(string roomName)
        {
            StartListenAsync(roomName).Except();
        }
        
        /// <summary>
        /// Public so callers can start watching a room directly; it first drops any existing
        /// listener, so only the latest room is watched.
        /// </summary>
        public async Task StartListenAsync(string roomName)
        {
            StopListen();
            int listenVersion = _listenVersion;

            if (_firebaseFirestoreService.Firestore == null)
            {
                Debug.LogError("Cannot start listen because Firebase Firestore instance is null");
                return;
            }

            if (_firebaseStorageService.Storage == null)
            {
                Debug.LogError("Cannot start listen because Firebase Storage instance is null");
                return;
            }

            OperationResult operationResult = await _firebaseAuthService.CheckCurrentUserToken();
            if (!operationResult.IsSuccess)
            {
                Debug.Log("Cannot start listen because Firebase user is not valid");
                return;
            }

            // Stopped or started again during the token check.
            if (listenVersion != _listenVersion)
                return;

            // MetadataChanges.Exclude suppresses snapshots that differ only in metadata such as
            // pending-write state, so the callback fires only for content changes.
            _listener = _firebaseFirestoreService.Firestore
                .Collection(FirebaseService.DEPLOYMENT_FOLDER)
                .Document("SharedFiles")
                .Collection("RoomMetadata")
                .Document(roomName)
                .Collection("FileMetadata")
                .Listen(MetadataChanges.Exclude, ListenCallback);
        }

        public void StopListen()
        {
            _listener?.Dispose();
            _listener = null;
            _listenVersion++;
        }

        /// <summary>
        /// Documents lacking fileName or cloudFilePath are skipped. Only changes since the previous
        /// snapshot are visited. The first snapshot reports every existing document as Added, so
        /// joining a room downloads all files already listed.
        /// </summary>
        private void ListenCallback(QuerySnapshot snapshot)
        {
            foreach (DocumentChange documentChange in snapshot.GetChanges())
            {
                var metadata = documentChange.Document.ToDictionary();

                if (metadata.ContainsKey("fileName") &&
                    metadata.ContainsKey("cloudFilePath"))
                {
                    string fileName = metadata["fileName"].ToString();
                    string cloudFilePath = metadata["cloudFilePath"].ToString();

                    switch (documentChange.ChangeType)
                    {
                        case DocumentChange.Type.Added:
                        case DocumentChange.Type.Modified:
                            _localFilesManageService.DownloadFileFromCloudStorageAsync(cloudFilePath);
                            break;
                        case DocumentChange.Type.Removed:
                            _localFilesManageService.DeleteFileFromLocalStorage(fileName);
                            break;
                    }
                }
            }
        }
    }
}
