/*
 * Wraps Firebase Auth anonymous sign-in, email registration or linking, email login, token refresh
 * and sign-out. Each call catches exceptions and returns an OperationResult carrying a success
 * flag and, when it fails, a message. Static events announce logins and logouts to any listener.
 * Initialize must run before any method that uses the static Auth property.
 */
using System;
using System.Threading.Tasks;
using Firebase.Auth;
using UnityEngine;
using Zenject;

namespace Prirarix.Runtime.FirebaseCore
{
    public class FirebaseAuthService : IDisposable
    {
        [Inject]
        private FirebaseFirestoreService _firebaseFirestoreService;
        /// <summary>
        /// These events are static, so subscribers hear them from every instance. Login is raised
        /// after anonymous sign-in, account creation and email login, but not after linking.
        /// </summary>
        public static event Action OnUserLoggedInEvent;
        public static event Action OnUserLoggedOutEvent;

        public static FirebaseAuth Auth { get; private set; }
        /// <summary>
        /// Reads DefaultInstance on every access, so it works even before Initialize, unlike Auth.
        /// </summary>
        public FirebaseUser User => FirebaseAuth.DefaultInstance.CurrentUser;

        public void Initialize()
        {
            Auth = FirebaseAuth.DefaultInstance;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Passing true forces a token refresh from the server. Any failure is treated as an
        /// expired session, so the user is logged out before failure is returned. When there is no
        /// user, the method returns failure without a message.
        /// </summary>
        public async Task<OperationResult> CheckCurrentUserToken()
        {
            if (User == null) return new OperationResult(success: false);
            //Check token has not expired https://firebase.google.com/docs/auth/unity/manage-users#get_a_users_profile
            try
            {
                await User.TokenAsync(true);
                return new OperationResult(success: true);
            }
            catch (Exception exception)
            {
                //Token has expired
                //Log out
                await LogOut();
                return new OperationResult(success: false, exception.Message);
            }
        }

        public async Task<OperationResult> SignInAnonymously()
        {
            try
            {
                await Auth.SignInAnonymouslyAsync();
                OnUserLoggedInEvent?.Invoke();
                return new OperationResult(success: true);
            }
            catch (Exception exception)
            {
                return new OperationResult(success: false, exception.Message);
            }
        }

        /// <summary>
        /// An anonymous user is upgraded by linking the email credential, which raises no login
        /// event. A signed-in non-anonymous user, or no user at all, falls through to creating a
        /// new account.
        /// </summary>
        public async Task<OperationResult> RegisterOrLinkWithEmailAndPassword(string email, string password)
        {
            //If there is a user, link the credential to the current user
            if (User != null && User.IsAnonymous)
            {
                try
                {
                    var credential = EmailAuthProvider.GetCredential(email, password);
                    await User.LinkWithCredentialAsync(credential);
                    return new OperationResult(success: true);
                }
                catch (Exception exception)
                {
                    return new OperationResult(success: false, exception.Message);
                }
            }

            //Else register a new user
            return await RegisterWithEmailAndPassword(email, password);
        }

        private async Task<OperationResult> RegisterWithEmailAndPassword(string email, string password)
        {
            try
            {
                await Auth.CreateUserWithEmailAndPasswordAsync(email, password);
                OnUserLoggedInEvent?.Invoke();
                return new OperationResult(success: true);
            }
            catch (Exception exception)
            {
                return new OperationResult(success: false, exception.Message);
            }
        }

        /// <summary>
        /// Every exception is reported with the same fixed message, whatever the real cause.
        /// </summary>
        public async Task<OperationResult> LoginWithEmailAndPassword(string email, string password)
        {
            try
            {
                await Auth.SignInWithEmailAndPasswordAsync(email, password);
                OnUserLoggedInEvent?.Invoke();
                return new OperationResult(success: true);
            }
            catch
            {
                return new OperationResult(success: false, "Wrong email or password");
            }
        }

        /// <summary>
        /// The awaited completed task only makes this method valid as async, because SignOut itself
        /// is synchronous.
        /// </summary>
        public async Task<OperationResult> LogOut()
        {
            try
            {
                await Task.CompletedTask;
                Auth.SignOut();
                OnUserLoggedOutEvent?.Invoke();
                return new OperationResult(success: true);
            }
            catch (Exception exception)
            {
                return new OperationResult(success: false, exception.Message);
            }
        }
    }
}
