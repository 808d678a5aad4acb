/*
 * Home screen for a signed-in user. It shows "Guest" or a masked email, fills the nickname from
 * cached user data, and offers buttons for saving the nickname, the avatar link, registration and
 * file sharing. Whether the account is anonymous decides which buttons are shown. Multiplayer
 * state decides which are usable: while connected or connecting, profile editing is locked and
 * only file sharing is enabled. Connection events and the static user-data event keep this in sync
 * while the panel is enabled.
 */
using System.Threading.Tasks;
using Atils.Runtime.Extensions;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Network.Management;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class ProfilePanel : PanelUI
    {
        [SerializeField] private TMPro.TMP_Text _loginTypeTextComponent;
        [SerializeField] private TMPro.TMP_InputField _nicknameInputFieldComponent;
        [SerializeField] private Button _saveNicknameButton;
        [SerializeField] private Button _avatarCreatorButton;
        [SerializeField] private Button _registerButton;
        [SerializeField] private Button _fileSharingButton;

        [Inject] private FirebaseAuthService _firebaseAuthService;
        [Inject] private FirebaseFirestoreService _firebaseFirestoreService;
        
        [Inject] private PanelsManager _panelsManager;
        [Inject] private PopupPanel _popupPanel;
        [Inject] private ProgressIndicatorCanvas _progressIndicatorCanvas;

        [Inject] private MultiplayerConnection _multiplayerConnection;

        private void OnEnable()
        {
            _nicknameInputFieldComponent.onValueChanged.AddListener(OnNicknameChanged);
            _saveNicknameButton.onClick.AddListener(SaveNickname);
            _avatarCreatorButton.onClick.AddListener(OpenAvatarCreator);
            _registerButton.onClick.AddListener(Register);
            _fileSharingButton.onClick.AddListener(OnFileSharingButtonClicked);
            
            // Starting a connection locks editing before the connection completes. An interruption
            // unlocks it, and a state change sets it from the reported value.
            _multiplayerConnection.OnConnectionProcessStartedEvent += OnConnectionProcessStarted;
            _multiplayerConnection.OnConnectionProcessInterruptedEvent += OnConnectionProcessInterruptedEvent;
            _multiplayerConnection.OnConnectionStateChangedEvent += OnConnectionStateChanged;
            
            // This event is static, so it must be removed in OnDisable. Otherwise it would keep
            // calling this instance after it is disabled or destroyed.
            UserDataChangeTracker.OnUserDataChangedEvent += ApplyUserData;
        }

        private void OnDisable()
        {
            _nicknameInputFieldComponent.onValueChanged.RemoveListener(OnNicknameChanged);
            _saveNicknameButton.onClick.RemoveListener(SaveNickname);
            _avatarCreatorButton.onClick.RemoveListener(OpenAvatarCreator);
            _registerButton.onClick.RemoveListener(Register);
            _fileSharingButton.onClick.RemoveListener(OnFileSharingButtonClicked);
            
            _multiplayerConnection.OnConnectionProcessStartedEvent -= OnConnectionProcessStarted;
            _multiplayerConnection.OnConnectionProcessInterruptedEvent -= OnConnectionProcessInterruptedEvent;
            _multiplayerConnection.OnConnectionStateChangedEvent -= OnConnectionStateChanged;
            
            UserDataChangeTracker.OnUserDataChangedEvent -= ApplyUserData;
        }

        public override void Open()
        {
            base.Open();

            // Open reads the live state directly, because connection events raised while the panel
            // was disabled were never received.
            var isConnected = _multiplayerConnection.IsConnected;
            var isLoggedInAnonymously = _firebaseAuthService.User.IsAnonymous;
            SetElementsIntactableStateFromMultiplayerConnectionState(isConnected);
            
            // Anonymous users see Register instead of the avatar button; only one of the two is
            // ever active.
            _avatarCreatorButton.gameObject.SetActive(!isLoggedInAnonymously);
            _registerButton.gameObject.SetActive(isLoggedInAnonymously);

            if (isLoggedInAnonymously)
            {
                _loginTypeTextComponent.text = "Guest";
            }
            else
            {
                _loginTypeTextComponent.text = MaskEmail(_firebaseAuthService.User.Email);
            }
            
            // Cached data, if present, fills the nickname now. Later changes arrive through
            // ApplyUserData via the event.
            if (UserDataChangeTracker.TryGetUserData(out UserData userData))
            {
                ApplyUserData(userData);
            }
        }

        public override void Close()
        {
            base.Close();
            // The text is cleared without notifying, so OnNicknameChanged does not run.
            _nicknameInputFieldComponent.SetTextWithoutNotify(string.Empty);
        }

        /// <summary>
        /// True locks the nickname field and the save, avatar and register buttons, and unlocks
        /// file sharing. False does the reverse.
        /// </summary>
        private void SetElementsIntactableStateFromMultiplayerConnectionState(bool isConnectedOrConnecting)
        {
            _nicknameInputFieldComponent.interactable = !isConnectedOrConnecting;
            _saveNicknameButton.interactable = !isConnectedOrConnecting;
            _avatarCreatorButton.interactable = !isConnectedOrConnecting;
            _registerButton.interactable = !isConnectedOrConnecting;
            _fileSharingButton.interactable = isConnectedOrConnecting;
        }
        

        private void OnConnectionProcessStarted()
        {
            SetElementsIntactableStateFromMultiplayerConnectionState(true);
        }

        private void OnConnectionProcessInterruptedEvent()
        {
            SetElementsIntactableStateFromMultiplayerConnectionState(false);
        }

        private void OnConnectionStateChanged(bool isConnected)
        {
            SetElementsIntactableStateFromMultiplayerConnectionState(isConnected);
        }

        private void OnNicknameChanged(string nickname)
        {
            // The trimmed text is written without notifying, so this handler does not re-run for
            // its own change.
            if (!nickname.IsNullOrEmpty())
            {
                _nicknameInputFieldComponent.SetTextWithoutNotify(nickname.Trim());
            }
            
            // If the raw value fails IsValidNickname, the field is replaced with the result of
            // SubstringSafely on the value with Length - 1. This overrides the trim above.
            if (!UserInputValidator.IsValidNickname(nickname))
            {
                _nicknameInputFieldComponent.SetTextWithoutNotify(nickname.SubstringSafely(nickname.Length - 1));
            }
        }

        private void SaveNickname()
        {
            SaveNicknameAsync().Except();
        }
        
        /// <summary>
        /// An invalid nickname is ignored with no feedback. Both outcomes use an Info popup: a
        /// fixed message on success, otherwise the operation's message.
        /// </summary>
        private async Task SaveNicknameAsync()
        {
            string nickname = _nicknameInputFieldComponent.text;
            if (UserInputValidator.IsValidNickname(nickname))
            {
                OperationResult operationResult = await _firebaseFirestoreService.UploadUserData("nickname", nickname);
                _popupPanel.CreatePopup(PopupType.Info, operationResult.IsSuccess ? "Your nickname has been changed" : operationResult.Message);
            }
        }

        private void OpenAvatarCreator()
        {
            string message = "We now use Meta avatars.\nTo change your avatar, open this link: quest.meta.com/avatar\n\n<b>Open this link in your web browser?</b>";
            ConfirmPopup popup = (ConfirmPopup)_popupPanel.CreatePopup(PopupType.Confirm, message);
            popup.SetButtonsText("Open Link", "Cancel");
            // The browser opens only from the confirm callback; creating the popup alone does
            // nothing else.
            popup.AddConfirmCallback(() => Application.OpenURL("https://quest.meta.com/avatar"));
        }

        private void Register()
        {
            _panelsManager.OpenPanel<RegisterEmailPasswordPanel>();
        }

        private void OnFileSharingButtonClicked()
        {
            _panelsManager.OpenPanel<FileSharingPanel>();
        }

        private string MaskEmail(string email)
        {
            int atIndex = email.IndexOf('@');
            if (atIndex > 1)
            {
                return email.Substring(0, 1) + "*****" + email.Substring(atIndex - 1);
            }
            return email;
        }
        
        private void ApplyUserData(UserData userData)
        {
            // Null data leaves the field's current text as it is.
            if (userData == null)
            {
                return;
            }
            
            _nicknameInputFieldComponent.SetTextWithoutNotify(userData.Nickname);
        }
    }
}
