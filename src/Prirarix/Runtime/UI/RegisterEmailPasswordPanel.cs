/*
 * Registration variant of the email/password panel. When both fields pass validation, it shows the
 * progress indicator during RegisterOrLinkWithEmailAndPassword and passes the result to
 * CheckSignInOperation. Otherwise the press does nothing.
 */
using System.Threading.Tasks;
using Prirarix.Runtime.Utils;
using Prirarix.Runtime.Utils.Extensions;
using Zenject;

namespace Prirarix.Runtime.UI
{
    public class RegisterEmailPasswordPanel : EmailPasswordPanel
    {
        protected override async Task SignIn()
        {
            string email = _emailInputField.text;
            string password = _passwordInputField.text;

            if (UserInputValidator.IsValidEmail(email, out _) && UserInputValidator.IsValidPassword(password, out _))
            {
                _progressIndicatorCanvas.Show(this);
                var signInOperation = await _firebaseAuthService.RegisterOrLinkWithEmailAndPassword(email, password);
                _progressIndicatorCanvas.Hide(this);
                CheckSignInOperation(signInOperation);
            }
        }
    }
}
