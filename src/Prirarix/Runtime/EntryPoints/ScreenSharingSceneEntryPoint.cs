/*
 * Drives which panel the screen sharing scene shows, reacting to Firebase startup and to
 * multiplayer connection changes. After Firebase initializes, the current user's token is checked:
 * success opens the profile panel, and failure opens sign-in, with an error popup first when the
 * check returned a message. Later, a connection opens the screen display panel, while a
 * disconnection or interrupted attempt returns to the profile panel. Handlers are attached in
 * OnEnable and detached in OnDisable, so events fired while disabled are missed.
 */
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.UI;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.EntryPoints
{
    public class ScreenSharingSceneEntryPoint : MonoBehaviour
    {
        [Inject] private FirebaseAuthService    _firebaseAuthService;
        [Inject] private MultiplayerConnection  _multiplayerConnection;
        [Inject] private PopupPanel             _popupPanel;
        [Inject] private ProgressIndicatorCanvas _progressIndicatorCanvas;
        [Inject] private PanelsManager _panelsManager;
        
        private void OnEnable()
        {
            FirebaseService.OnFirebaseStartInitializationEvent += OnFirebaseStartInitialization;
            FirebaseService.OnFirebaseInitializedEvent += OnFirebaseInitialized;
            _multiplayerConnection.OnConnectionStateChangedEvent += OnConnectionStateChanged;
            _multiplayerConnection.OnConnectionProcessInterruptedEvent += OnConnectionProcessInterrupted;
        }

        private void OnDisable()
        {
            FirebaseService.OnFirebaseStartInitializationEvent -= OnFirebaseStartInitialization;
            FirebaseService.OnFirebaseInitializedEvent -= OnFirebaseInitialized;
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnConnectionStateChanged;
            _multiplayerConnection.OnConnectionProcessInterruptedEvent -= OnConnectionProcessInterrupted;
        }

        private void Start()
        {
            // Covers the case where Firebase finished initializing before OnEnable subscribed, so
            // the initialized event would never arrive; both handlers are replayed in their usual
            // order.
            if (FirebaseService.IsInitialized)
            {
                OnFirebaseStartInitialization();
                OnFirebaseInitialized();
            }
        }

        private void OnFirebaseStartInitialization()
        {
            _progressIndicatorCanvas.Show(this);
        }

        private async void OnFirebaseInitialized()
        {
            _progressIndicatorCanvas.Show(this);
            // The indicator is shown with this object as its key and hidden with the same key once
            // the token check returns.
            var result = await _firebaseAuthService.CheckCurrentUserToken();
            _progressIndicatorCanvas.Hide(this);
            
            if (result.IsSuccess)
            {
                OpenProfilePanel();
            }
            else if (!string.IsNullOrEmpty(result.Message))
            {
                // The sign-in panel opens from the popup's callback rather than at once, so the
                // error is presented before the panel changes.
                _popupPanel.CreatePopup(PopupType.Error, "Cannot log in into your account", popup =>
                {
                    OpenSignInPanel();
                });
            }
            else
            {
                OpenSignInPanel();
            }
        }
        
        private void OnConnectionProcessInterrupted()
        {
            // An interrupted attempt carries no state, so the current IsConnected value picks the
            // panel, as if the state had changed to it.
            OnConnectionStateChanged(_multiplayerConnection.IsConnected);
        }
        
        private void OnConnectionStateChanged(bool isConnected)
        {
            if (isConnected)
            {
                OpenScreenDisplayPanel();
            }
            else
            {
                OpenProfilePanel();
            }
        }
        
        private void OpenSignInPanel()
        {
            _panelsManager.OpenPanel<SignInPanel>();
        }
        
        private void OpenProfilePanel()
        {
            _panelsManager.OpenPanel<ProfilePanel>();
        }

        private void OpenScreenDisplayPanel()
        {
            _panelsManager.OpenPanel<ScreenDisplayPanel>();
        }
    }
}
