// Stands in for Firebase Authentication (Firebase.Auth): a plain sign-in whose accounts are kept in
// the backend folder's accounts.json and whose session is kept in the data folder from run to run.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Firebase.Auth
{
    public class FirebaseAuth
    {
        private static FirebaseAuth _instance;
        private static readonly string _sessionPath = Path.Combine(Backend.DataDir, "firebase-session.json");

        public static FirebaseAuth DefaultInstance
        {
            get
            {
                Backend.Init();
                return _instance = _instance ?? new FirebaseAuth();
            }
        }

        public FirebaseUser CurrentUser { get; private set; }

        private FirebaseAuth()
        {
            JToken session = Backend.Parse(Backend.ReadText(_sessionPath));
            if (session != null) CurrentUser = new FirebaseUser((string)session["uid"], (string)session["email"]);
        }

        public Task SignInAnonymouslyAsync() => Task.Run(() => SignIn(Accounts(accounts => Create(accounts, "", null))));

        public Task CreateUserWithEmailAndPasswordAsync(string email, string password) => Task.Run(() => SignIn(Accounts(accounts =>
        {
            Check(accounts, email, password);
            return Create(accounts, email, password);
        })));

        public Task SignInWithEmailAndPasswordAsync(string email, string password) => Task.Run(() => SignIn(Accounts(accounts =>
            accounts.Properties().FirstOrDefault(account => IsEmail(account, email) && (string)account.Value["password"] == Hash(account.Name, password))
            ?? throw new Exception("The email or the password is wrong"))));

        public void SignOut()
        {
            CurrentUser = null;
            if (File.Exists(_sessionPath)) File.Delete(_sessionPath);
        }

        private void SignIn(JProperty account)
        {
            CurrentUser = new FirebaseUser(account.Name, (string)account.Value["email"]);
            Save(CurrentUser);
        }

        internal static void Save(FirebaseUser user)
        {
            Directory.CreateDirectory(Backend.DataDir);
            File.WriteAllText(_sessionPath, new JObject { ["uid"] = user.UserId, ["email"] = user.Email }.ToString());
        }

        /// <summary>
        /// Runs change on the accounts (user id -> email, password hash, token) under the backend's
        /// lock and writes them back if changed.
        /// </summary>
        internal static T Accounts<T>(Func<JObject, T> change)
        {
            T result = default;
            Backend.Locked(() =>
            {
                string path = Backend.PathOf("accounts.json");
                string text = Backend.ReadText(path);
                JObject accounts = Backend.Parse(text) as JObject ?? new JObject();
                result = change(accounts);
                if (accounts.ToString() != text) Backend.ReplaceText(path, accounts.ToString());
            });
            return result;
        }

        internal static bool IsToken(string token) => Accounts(accounts => accounts.Properties().Any(account => (string)account.Value["token"] == token));

        internal static void Check(JObject accounts, string email, string password)
        {
            if (password == null || password.Length < 6) throw new Exception("The password must have at least 6 characters");
            if (accounts.Properties().Any(account => IsEmail(account, email))) throw new Exception("This email is already taken by another account");
        }

        private static bool IsEmail(JProperty account, string email) => string.Equals((string)account.Value["email"], email, StringComparison.OrdinalIgnoreCase);

        internal static string Hash(string userId, string password) =>
            BitConverter.ToString(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(userId + ":" + password))).Replace("-", "").ToLowerInvariant();

        private static JProperty Create(JObject accounts, string email, string password)
        {
            string userId = Guid.NewGuid().ToString("N");
            accounts[userId] = new JObject { ["email"] = email, ["password"] = password == null ? "" : Hash(userId, password), ["token"] = Guid.NewGuid().ToString("N") };
            return accounts.Property(userId);
        }
    }

    public class FirebaseUser
    {
        internal FirebaseUser(string userId, string email)
        {
            UserId = userId;
            Email = email ?? "";
        }

        public string UserId { get; }
        /// <summary>
        /// Empty, not null, for a guest.
        /// </summary>
        public string Email { get; private set; }
        public bool IsAnonymous => Email == "";

        /// <summary>
        /// Always asks the backend, so it fails once the account is gone. Like the service's round
        /// trip, it is never done when its caller awaits it: called on the main thread, it first
        /// yields to the engine's context, so it completes in a later frame.
        /// </summary>
        public async Task<string> TokenAsync(bool forceRefresh)
        {
            await Task.Yield();
            return await Task.Run(() =>
                FirebaseAuth.Accounts(accounts => (string)accounts[UserId]?["token"]) ?? throw new Exception("This account no longer exists"));
        }

        /// <summary>
        /// Gives this account an email and password, keeping its user id.
        /// </summary>
        public Task LinkWithCredentialAsync(Credential credential) => Task.Run(() =>
        {
            FirebaseAuth.Accounts(accounts =>
            {
                FirebaseAuth.Check(accounts, credential.Email, credential.Password);
                JToken account = accounts[UserId] ?? throw new Exception("This account no longer exists");
                account["email"] = credential.Email;
                account["password"] = FirebaseAuth.Hash(UserId, credential.Password);
                return account;
            });
            Email = credential.Email;
            FirebaseAuth.Save(this);
        });
    }

    public class Credential
    {
        internal string Email;
        internal string Password;
    }

    public static class EmailAuthProvider
    {
        public static Credential GetCredential(string email, string password) => new Credential { Email = email, Password = password };
    }
}
