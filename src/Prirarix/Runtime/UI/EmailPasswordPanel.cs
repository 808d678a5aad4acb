/*
 * Base for the email-and-password screens. It wires the input fields and buttons, validates each
 * field as the user types, and toggles password visibility. The auth call itself is left to a
 * subclass through SignIn. Both subclasses here end by passing their result to
 * CheckSignInOperation, which either moves to ProfilePanel or shows an error popup. Every Open and
 * Close clears both warnings and the password but keeps the typed email.
 */
using System.Threading.Tasks;
using Prirarix.Runtime.FirebaseCore;
using Prirarix.Runtime.Popups;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using UnityEngine;
using UnityEngine.UI;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public abstract class EmailPasswordPanel : PanelUI
    {
        [SerializeField] protected TMPro.TMP_InputField _emailInputField;
        [SerializeField] protected TMPro.TMP_InputField _passwordInputField;
        [SerializeField] private TMPro.TextMeshProUGUI _emailWarningTextComponent;
        [SerializeField] private TMPro.TextMeshProUGUI _passwordWarningTextComponent;
        [SerializeField] private Button _showPasswordButton;
        [SerializeField] private Button _hidePasswordButton;
        [SerializeField] private Button _signInButton;
        [SerializeField] private Button _backButton;

        [Inject] protected ProgressIndicatorCanvas _progressIndicatorCanvas;
        [Inject] protected FirebaseAuthService _firebaseAuthService;
        
        [Inject] private PanelsManager _panelsManager;
        [Inject] private PopupPanel _popupPanel;

        /// <summary>
        /// Each subclass implements this to validate the fields and call its auth method. It is
        /// only run from SignInRunner.
        /// </summary>
        protected abstract Task SignIn();

        /// <summary>
        /// Listeners are added here and removed in OnDisable using the same method groups, so
        /// re-enabling the panel does not add duplicates.
        /// </summary>
        private void OnEnable()
        {
            _emailInputField.onValueChanged.AddListener(OnEmailInputFieldChanged);
            _passwordInputField.onValueChanged.AddListener(OnPasswordInputFieldChanged);
            _showPasswordButton.onClick.AddListener(ShowPassword);
            _hidePasswordButton.onClick.AddListener(HidePassword);
            _signInButton.onClick.AddListener(SignInRunner);
            _backButton.onClick.AddListener(CloseFromButton);
        }

        private void OnDisable()
        {
            _emailInputField.onValueChanged.RemoveListener(OnEmailInputFieldChanged);
            _passwordInputField.onValueChanged.RemoveListener(OnPasswordInputFieldChanged);
            _showPasswordButton.onClick.RemoveListener(ShowPassword);
            _hidePasswordButton.onClick.RemoveListener(HidePassword);
            _signInButton.onClick.RemoveListener(SignInRunner);
            _backButton.onClick.RemoveListener(CloseFromButton);
        }
        
        public override void Open()
        {
            base.Open();

            // This runs after base.Open, so the canvas group is already visible. Focusing the
            // email field lets the user start typing at once.
            ResetPanelFields();
            _emailInputField.Select();
        }

        public override void Close()
        {
            base.Close();
            
            ResetPanelFields();
        }

        private void SignInRunner()
        {
            // Button callbacks cannot await, so the returned task is passed to Except.
            SignIn().Except();
        }

        /// <summary>
        /// On success the manager switches to ProfilePanel, which closes this panel and resets it.
        /// On failure the panel stays open and shows the result message in an error popup.
        /// </summary>
        protected void CheckSignInOperation(OperationResult signInOperationResult)
        {
            if (signInOperationResult.IsSuccess)
            {
                _panelsManager.OpenPanel<ProfilePanel>();
                return;
            }
            
            _popupPanel.CreatePopup(PopupType.Error, signInOperationResult.Message);
        }

        protected void CloseFromButton()
        {
            _panelsManager.OpenPreviousPanel();
        }
        
        protected void OnEmailInputFieldChanged(string email)
        {
            // The validator's bool result is ignored; the warning text alone informs the user.
            // SetTextWithoutNotify writes the corrected text back without raising onValueChanged,
            // which would otherwise re-enter this handler.
            UserInputValidator.IsValidEmail(email, out string correctedEmail, out string warning);
            _emailInputField.SetTextWithoutNotify(correctedEmail);
            _emailWarningTextComponent.text = warning;
        }
        
        protected void OnPasswordInputFieldChanged(string password)
        {
            UserInputValidator.IsValidPassword(password, out string correctedPassword, out string warning);
            _passwordInputField.SetTextWithoutNotify(correctedPassword);
            _passwordWarningTextComponent.text = warning;
        }

        /// <summary>
        /// Only one of the two buttons is active at a time, so the visible one always offers the
        /// opposite action. ForceLabelUpdate redraws the current text under the new content type.
        /// </summary>
        protected void ShowPassword()
        {
            _hidePasswordButton.gameObject.SetActive(true);
            _showPasswordButton.gameObject.SetActive(false);
            _passwordInputField.contentType = TMPro.TMP_InputField.ContentType.Standard;
            _passwordInputField.ForceLabelUpdate();
        }

        protected void HidePassword()
        {
            _showPasswordButton.gameObject.SetActive(true);
            _hidePasswordButton.gameObject.SetActive(false);
            _passwordInputField.contentType = TMPro.TMP_InputField.ContentType.Password;
            _passwordInputField.ForceLabelUpdate();
        }

        private void ResetPanelFields()
        {
            _emailWarningTextComponent.text = string.Empty;
            _passwordWarningTextComponent.text = string.Empty;
            // Only the password is cleared. The email survives, so a returning user need not
            // retype it.
            _passwordInputField.SetTextWithoutNotify(string.Empty);
            HidePassword();
        }
    }
}
