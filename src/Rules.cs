/*
 * The registration form's rules, shared by the login box, the password meter and the check before
 * sending. Each refusal is a code that the window shows as L.P("err." + code). A login has 4 to 12
 * Latin letters or digits; a password has 6 to 12 printable ASCII characters, does not contain the
 * login and is not too easy to guess; Score rates a password from 0 to 4.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace AldaRio
{
    public static class Rules
    {
        /// <summary>Null when the login is acceptable, else the first rule it breaks.</summary>
        public static string LoginError(string login)
        {
            if (string.IsNullOrEmpty(login)) return "login_required";
            if (login.Length < 4 || login.Length > 12) return "login_length";
            // No blanks: sign-in trims the login, registration does not.
            if (!login.All(c => c < 128 && char.IsLetterOrDigit(c))) return "login_chars";
            return null;
        }

        /// <summary>Null when the password is acceptable, else the first rule it breaks.</summary>
        public static string PasswordError(string pw, string login)
        {
            if (string.IsNullOrEmpty(pw)) return "pw_required";
            if (pw.Length < 6 || pw.Length > 12) return "pw_length";
            if (pw.Any(c => c < '!' || c > '~')) return "pw_chars";
            if (HasLogin(pw, login)) return "pw_login";
            if (Score(pw, login) == 0) return "pw_weak";
            return null;
        }

        /// <summary>
        /// 0 to 4: 0 when empty, containing the login or made of at most two different
        /// characters; one point each for 6 and for 10 characters, and for two and for three kinds
        /// of character (lower, upper, digit, other); at most 1 for a straight run such as 123456.
        /// </summary>
        public static int Score(string pw, string login)
        {
            if (string.IsNullOrEmpty(pw) || HasLogin(pw, login) || pw.Distinct().Count() <= 2) return 0;
            int kinds = (pw.Any(char.IsLower) ? 1 : 0) + (pw.Any(char.IsUpper) ? 1 : 0) + (pw.Any(char.IsDigit) ? 1 : 0)
                        + (pw.Any(c => !char.IsLetterOrDigit(c)) ? 1 : 0);
            int s = (pw.Length >= 6 ? 1 : 0) + (pw.Length >= 10 ? 1 : 0) + (kinds >= 2 ? 1 : 0) + (kinds >= 3 ? 1 : 0);
            return Straight(pw) ? Math.Min(s, 1) : s;
        }

        // Each character one above, or each one below, the one before, with at most one exception.
        private static bool Straight(string pw)
        {
            foreach (int step in new[] { 1, -1 })
            {
                int misses = 0;
                for (int i = 1; i < pw.Length; i++) if (pw[i] - pw[i - 1] != step) misses++;
                if (misses <= 1) return true;
            }
            return false;
        }

        private static bool HasLogin(string pw, string login)
        {
            return !string.IsNullOrEmpty(login) && pw.IndexOf(login, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A trimmed, lowercased address: at most 254 characters, no blanks, one '@' with text
        /// before it, and a domain with a dot that is neither its first nor its last character.
        /// </summary>
        public static bool EmailOk(string email)
        {
            if (string.IsNullOrEmpty(email) || email.Length > 254 || email.Any(char.IsWhiteSpace)) return false;
            int at = email.IndexOf('@');
            if (at <= 0 || email.IndexOf('@', at + 1) >= 0) return false;
            string domain = email.Substring(at + 1);
            return domain.Length > 2 && domain.Substring(1, domain.Length - 2).Contains('.');
        }

        /// <summary>
        /// A trimmed, lowercased name without '@': 2 to 32 of a-z, 0-9, '_' and '.', or the older
        /// name#dddd with a name of 2 to 32 characters.
        /// </summary>
        public static bool DiscordOk(string discord)
        {
            return discord != null && Regex.IsMatch(discord, "^(?:[a-z0-9_.]{2,32}|[^#]{2,32}#[0-9]{4})$");
        }
    }
}
