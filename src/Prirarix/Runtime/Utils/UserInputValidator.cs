/*
 * Static checks for user-entered nickname, room name, email and password. Room, email and password
 * checks come in pairs: a trimming overload that also returns the trimmed value and a specific
 * error, and a shorter overload that calls it, drops those outputs and reports one general message
 * instead. Limits come from UserDataLimits, and the pattern checks accept only ASCII letters,
 * digits and a few listed symbols.
 */
using Atils.Runtime.Extensions;
using Prirarix.Runtime.FirebaseCore;
using System.Linq;
using System.Text.RegularExpressions;

namespace Prirarix.Runtime.Utils
{
    public static class UserInputValidator
    {
        public static bool IsValidNickname(string nickname)
        {
            // The nickname is not trimmed: spaces count toward the length and are allowed
            // anywhere, so "a b" passes while "a-b" and a string of spaces only fail.
            return !nickname.IsNullOrEmptyOrWhiteSpace() && nickname.Length <= UserDataLimits.NICKNAME_LENGTH_MAX
                                                         && Regex.IsMatch(nickname, @"^[a-zA-Z0-9_ ]+$");
        }

        /// <summary>
        /// Checks run in order: blank, already taken, then format; a format failure such as "1room"
        /// gets only the general message, not "must start with a letter".
        /// </summary>
        public static bool IsValidRoomName(string roomName, string[] excludeNames, out string error)
        {
            error = string.Empty;

            if (roomName.IsNullOrEmptyOrWhiteSpace())
            {
                error = "The name of the room can't be empty";
                return false;
            }
            // excludeNames must not be null. The name is compared trimmed, as the format check
            // takes it, and case-sensitively, so "Room" does not match "room".
            if(excludeNames.Contains(roomName.Trim()))
            {
                error = "This room name is already taken. Please try a different name";
                return false;
            }
            
            bool isValid = IsValidRoomName(roomName, out _, out _);
            
            if(!isValid)
                error = "The room name you entered is invalid. Please enter another name";
            
            return isValid;
        }
        
        public static bool IsValidRoomName(string roomName, out string changedRoomName, out string error)
        {
            // The trimmed name is returned even when a check fails, e.g. "  Room_1 " yields
            // "Room_1".
            changedRoomName = roomName?.Trim();

            if (string.IsNullOrEmpty(changedRoomName))
            {
                error = string.Empty;
                return false;
            }
            // char.IsLetter accepts non-ASCII letters, so "Élan" passes this step and is then
            // rejected by the pattern with the letters-digits-underscores message.
            if (!char.IsLetter(changedRoomName[0]))
            {
                error = "Room name must start with a letter";
                return false;
            }
            if (!Regex.IsMatch(changedRoomName, @"^[a-zA-Z][a-zA-Z0-9_]*$"))
            {
                error = "Room name can only contain letters, digits, and underscores";
                return false;
            }
            // Length is measured on the trimmed name and only after the pattern has matched.
            if (changedRoomName.Length > UserDataLimits.ROOM_NAME_LENGTH_MAX)
            {
                error = $"Room name should be max {UserDataLimits.ROOM_NAME_LENGTH_MAX} characters"; 
                return false;
            }

            error = string.Empty;
            return true;
        }

        /// <summary>
        /// Any failure, including an empty or blank address, yields the same general message.
        /// </summary>
        public static bool IsValidEmail(string email, out string error)
        {
            error = string.Empty;
            bool isValid = IsValidEmail(email, out _, out _);
            
            if(!isValid)
                error = "The email address you entered is not valid. Please check your email and try again";
            
            return isValid;
        }
        
        /// <summary>
        /// Only being non-empty and containing an at sign is required, so "a@" passes; this
        /// overload leaves error empty on every failure.
        /// </summary>
        public static bool IsValidEmail(string email, out string changedEmail, out string error)
        {
            changedEmail = email?.Trim();

            if (changedEmail.IsNullOrEmpty())
            {
                error = string.Empty;
                return false;
            }

            if (!changedEmail.Contains('@'))
            {
                error = string.Empty;
                return false;
            }

            error = string.Empty;
            return true;
        }
        
        public static bool IsValidPassword(string password, out string error)
        {
            error = string.Empty;
            bool isValid = IsValidPassword(password, out _, out _);
            
            if(!isValid)
                error = "Your password doesn't meet requirements. Please review the guidelines below the password field to see what needs to be corrected";
            
            return isValid;
        }
        
        /// <summary>
        /// Checks run as: empty, characters, minimum, then maximum length, all on the trimmed
        /// value, so surrounding spaces are dropped rather than rejected.
        /// </summary>
        public static bool IsValidPassword(string password, out string changedPassword, out string error)
        {
            changedPassword = password?.Trim();

            if (changedPassword.IsNullOrEmpty())
            {
                error = string.Empty;
                return false;
            }
            if (!IsValidPasswordCharacters(changedPassword))
            {
                error = "Password contains invalid characters";
                return false;
            }
            if (changedPassword.Length > 0 && changedPassword.Length < UserDataLimits.PASSWORD_LENGTH_MIN)
            {
                error = $"Password should be at least {UserDataLimits.PASSWORD_LENGTH_MIN} characters";
                return false;
            }
            if (changedPassword.Length > UserDataLimits.PASSWORD_LENGTH_MAX)
            {
                error = $"Password should be max {UserDataLimits.PASSWORD_LENGTH_MAX} characters";
                return false;
            }

            error = string.Empty;
            return true;
        }
        
        public static bool IsValidPasswordOptional(string password, out string error)
        {
            error = string.Empty;
            bool isValid = IsValidPasswordOptional(password, out _, out _);
            
            if(!isValid)
                error = "Your password doesn't meet requirements. Please review the guidelines below the password field to see what needs to be corrected";
            
            return isValid;
        }
        
        /// <summary>
        /// An empty or blank password is valid here and there is no minimum length, so a short
        /// password such as "abc" passes even when it would fail IsValidPassword for being under
        /// PASSWORD_LENGTH_MIN.
        /// </summary>
        public static bool IsValidPasswordOptional(string password, out string changedPassword, out string error)
        {
            changedPassword = password?.Trim();

            if (changedPassword.IsNullOrEmpty())
            {
                error = string.Empty;
                return true;
            }
            if (!IsValidPasswordCharacters(changedPassword))
            {
                error = "Password contains invalid characters";
                return false;
            }
            if (changedPassword.Length > UserDataLimits.PASSWORD_LENGTH_MAX)
            {
                error = $"Password should be max {UserDataLimits.PASSWORD_LENGTH_MAX} characters";
                return false;
            }

            error = string.Empty;
            return true;
        }
        
        private static bool IsValidPasswordCharacters(string password)
        {
            // The pattern needs one or more characters from ASCII letters, digits and
            // !@#$%^&*()-_=+, so "Pa$$w0rd" passes and "pass word" fails on the space.
            string pattern = @"^[a-zA-Z0-9!@#$%^&*()\-_=+]+$";
            return Regex.IsMatch(password, pattern);
        }
    }
}
