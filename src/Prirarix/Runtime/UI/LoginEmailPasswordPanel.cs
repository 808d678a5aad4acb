/*
 * Login variant of the email/password panel. It re-checks both fields and acts only if both pass:
 * it shows the progress indicator during the login call, then hands the result to
 * CheckSignInOperation. If either field fails, the press does nothing.
 */
using System.Threading.Tasks;
using Prirarix.Runtime.Utils;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class LoginEmailPasswordPanel : EmailPasswordPanel
    {
        protected override async Task SignIn()
        {
            string email = _emailInputField.text;
            string password = _passwordInputField.text;

            if (UserInputValidator.IsValidEmail(email, out _) && UserInputValidator.IsValidPassword(password, out _))
            {
                _progressIndicatorCanvas.Show(this);
                var signInOperation = await _firebaseAuthService.LoginWithEmailAndPassword(email, password);
                _progressIndicatorCanvas.Hide(this);
                CheckSignInOperation(signInOperation);
            }
        }
    }
}
