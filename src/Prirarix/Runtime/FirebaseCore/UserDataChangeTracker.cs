/*
 * Watches the signed-in user's profile document in Firestore and caches the latest valid UserData
 * in a static field that TryGetUserData reads. Listening starts when Firebase finishes
 * initializing or a user logs in. It stops on logout or Dispose, and stopping clears the cache.
 * Each valid snapshot raises OnUserDataChangedEvent, preceded once per listening session by
 * OnGetUserDataFirstTimeEvent. Invalid or repaired snapshots clear the cache and raise nothing.
 */
using System;
using System.Threading.Tasks;
using Prirarix.Runtime.Configs;
using Prirarix.Runtime.Utils.Extensions;
using Firebase.Firestore;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.FirebaseCore
{
    public class UserDataChangeTracker : IDisposable
    {
        public static event Action<UserData> OnGetUserDataFirstTimeEvent;
        public static event Action<UserData> OnUserDataChangedEvent;
        
        [Inject]
        private FirebaseAuthService _firebaseAuthService;
        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;

        private ListenerRegistration _listener;
        /// <summary>
        /// This is the same stale-start guard as in SharedFilesChangeTracker. StopListen bumps it,
        /// and StartListenAsync rechecks it after the token await.
        /// </summary>
        private int _listenVersion;
        
        [Inject]
        private AvatarCollectionConfig _avatarCollectionConfig;
        
        /// <summary>
        /// Static so TryGetUserData works without an instance reference.
        /// </summary>
        private static UserData UserData;
        /// <summary>
        /// StopListen resets this, so the first-time event fires again after a re-login.
        /// </summary>
        private bool _isGotUserDataFirstTime;
        
        [Inject]
        public void Construct()
        {
            FirebaseService.OnFirebaseInitializedEvent += StartListen;
            FirebaseAuthService.OnUserLoggedInEvent += StartListen;
            FirebaseAuthService.OnUserLoggedOutEvent += StopListen;
        }

        public void Dispose()
        {
            FirebaseService.OnFirebaseInitializedEvent -= StartListen;
            FirebaseAuthService.OnUserLoggedInEvent -= StartListen;
            FirebaseAuthService.OnUserLoggedOutEvent -= StopListen;
            
            StopListen();
        }

        /// <summary>
        /// Returns false and logs whenever no valid snapshot has arrived since the listener last
        /// started, including after a logout.
        /// </summary>
        public static bool TryGetUserData(out UserData userData)
        {
            userData = UserData;
            
            if (userData == null)
            {
                Debug.Log("Tried to get cached user data but it is null");
            }
            
            return userData != null;
        }
        
        private void StartListen()
        {
            StartListenAsync().Except();
        }

        private async Task StartListenAsync()
        {
            StopListen();
            int listenVersion = _listenVersion;

            if (_firebaseFirestoreService.Firestore == null)
            {
                Debug.LogError("Cannot start listen because Firebase Firestore instance is null");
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

            _listener = _firebaseFirestoreService.Firestore
                .Collection(FirebaseService.DEPLOYMENT_FOLDER)
                .Document("UserFiles")
                .Collection("Users")
                .Document(_firebaseAuthService.User.UserId)
                .Listen(MetadataChanges.Exclude, ListenCallback);
        }
        
        public void StopListen()
        {
            _listener?.Dispose();
            _listener = null;
            UserData = null;
            _isGotUserDataFirstTime = false;
            _listenVersion++;
        }

        /// <summary>
        /// Each snapshot builds a new UserData, which may upload defaults when fields are missing.
        /// Such a snapshot is invalid, so the cache stays null until a complete one arrives.
        /// </summary>
        private void ListenCallback(DocumentSnapshot snapshot)
        {
            UserData userData = new UserData(snapshot, _firebaseAuthService, _firebaseFirestoreService, _avatarCollectionConfig);
            
            if (userData == null || !userData.IsValid)
            {
                UserData = null;
                return;
            }
            
            UserData = userData;

            if (!_isGotUserDataFirstTime)
            {
                _isGotUserDataFirstTime = true;
                OnGetUserDataFirstTimeEvent?.Invoke(UserData);
            }
            
            OnUserDataChangedEvent?.Invoke(UserData);
        }
    }
}
