/*
 * Starts Firebase once per process by checking the SDK's dependencies. When they are available, it
 * initializes the auth, Firestore, Database, Storage and local-files services in that order.
 * Static events announce the start and a successful finish. DEPLOYMENT_FOLDER is the root segment
 * of the Firestore and Realtime Database paths used by the other services.
 */
using System;
using Firebase;
using Firebase.Extensions;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.UI;
using Prirarix.Runtime.FileSharing;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.FirebaseCore
{
    public class FirebaseService : IDisposable
    {
        [Inject]
        private FirebaseAuthService _firebaseAuthService;

        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;

        [Inject]
        private FirebaseDatabaseService _firebaseDatabaseService;

        [Inject]
        private FirebaseStorageService _firebaseStorageService;

        [Inject]
        private LocalFilesManageService _localFilesManageService;

        [Inject]
        private PopupPanel _popupPanel;

        public static event Action OnFirebaseStartInitializationEvent;
        public static event Action OnFirebaseInitializedEvent;
        public static string DEPLOYMENT_FOLDER => "Release";
        public static bool IsInitialized { get; private set; }

        public void Initialize()
        {
            if (IsInitialized)
            {
                Debug.Log("Firebase is already initialized");
                return;
            }

            // Only errors from the SDK are logged.
            FirebaseApp.LogLevel = LogLevel.Error;

            OnFirebaseStartInitializationEvent?.Invoke();

            // The continuation runs on Unity's main thread, so the service initializers, the
            // events and the popup all run there.
            FirebaseApp.CheckAndFixDependenciesAsync().ContinueWithOnMainThread(task =>
            {
                var dependencyStatus = task.Result;
                if (dependencyStatus == Firebase.DependencyStatus.Available)
                {
                    _firebaseAuthService.Initialize();
                    _firebaseFirestoreService.Initialize();
                    _firebaseDatabaseService.Initialize();
                    _firebaseStorageService.Initialize();
                    _localFilesManageService.Initialize();

                    Debug.Log($"Firebase initialized: {dependencyStatus}");
                    // Set only on success, so after a failed dependency check Initialize can be
                    // called again.
                    IsInitialized = true;
                    OnFirebaseInitializedEvent?.Invoke();
                }
                else
                {
                    Debug.LogError($"Could not resolve all Firebase dependencies: {dependencyStatus}");

                    _popupPanel.CreatePopup(PopupType.Error, $"System failed to initialize due to an error: {dependencyStatus}");
                }
            });
        }

        public void Dispose()
        {
        }
    }
}
