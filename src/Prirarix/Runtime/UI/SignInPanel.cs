/*
 * Entry screen offering guest sign-in, or navigation to the register and login panels. During
 * guest sign-in the panel is locked and the progress indicator is shown while the auth call runs.
 */
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Popups;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class SignInPanel : PanelUI
    {
        [SerializeField] private Button _signInAnonymouslyButton;
        [SerializeField] private Button _registerButton;
        [SerializeField] private Button _loginButton;

        [Inject] private FirebaseAuthService _firebaseAuthService;

        [Inject] private PanelsManager _panelsManager;
        [Inject] private PopupPanel _popupPanel;
        [Inject] private ProgressIndicatorCanvas _progressIndicatorCanvas;

        private void OnEnable()
        {
            _signInAnonymouslyButton.onClick.AddListener(SignInAnonymously);
            _registerButton.onClick.AddListener(Register);
            _loginButton.onClick.AddListener(Login);
        }

        private void OnDisable()
        {
            _signInAnonymouslyButton.onClick.RemoveListener(SignInAnonymously);
            _registerButton.onClick.RemoveListener(Register);
            _loginButton.onClick.RemoveListener(Login);
        }

        public override void Close()
        {
            base.Close();
            // Hiding the indicator here lets the success path of SignInAnonymously skip an
            // explicit Hide. Opening ProfilePanel closes every panel, including this one.
            _progressIndicatorCanvas.Hide(this);
        }

        private async void SignInAnonymously()
        {
            DisableInteraction();
            _progressIndicatorCanvas.Show(this);
            
            var signInOperationResult = await _firebaseAuthService.SignInAnonymously();
            if (signInOperationResult.IsSuccess)
            {
                _panelsManager.OpenPanel<ProfilePanel>();
                return;
            }
            
            _progressIndicatorCanvas.Hide(this);
            // On failure the indicator is hidden here, but interaction stays disabled until the
            // error popup closes and its callback re-enables it. This stops the button being
            // pressed again behind the popup.
            _popupPanel.CreatePopup(PopupType.Error, "Failed to sign in as Guest", _ => EnableInteraction());
        }

        private void Register()
        {
            _panelsManager.OpenPanel<RegisterEmailPasswordPanel>();
        }

        private void Login()
        {
            _panelsManager.OpenPanel<LoginEmailPasswordPanel>();
        }
    }
}
