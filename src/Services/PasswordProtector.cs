using System;
using System.Security.Cryptography;
using System.Text;

namespace PWOpener.Services {
    /// <summary>
    /// Защищает пароли персонажей средствами Windows (DPAPI) для текущего пользователя:
    /// сохранённый пароль открывается только у этого пользователя на этом компьютере.
    /// </summary>
    public static class PasswordProtector {
        /// <summary>Защищённый пароль в Base64; пустой пароль остаётся пустым.</summary>
        public static string Protect(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        public static string Unprotect(string text) {
            if (string.IsNullOrEmpty(text)) return "";
            var data = ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
    }
}
