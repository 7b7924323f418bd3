/*
 * Keeps a master password only as a salted PBKDF2-SHA256 hash in Settings, with salt and hash
 * stored as Base64. SetPassword draws a new 16-byte random salt and overwrites both fields; Verify
 * recomputes the hash with the stored salt and compares the Base64 text ordinally, returning false
 * when either field is empty.
 */
using System;
using System.Security.Cryptography;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Мастер-пароль для экспорта и импорта. В настройках хранится только хеш PBKDF2 с солью,
    /// сам пароль не сохраняется и не восстанавливается.
    /// </summary>
    public static class MasterPasswordService {
        /// <summary>
        /// The count is not stored with the hash, so changing it makes every saved password fail
        /// Verify.
        /// </summary>
        const int Iterations = 100000;

        public static bool HasPassword(Settings settings)
            => !string.IsNullOrEmpty(settings.MasterPasswordHash) && !string.IsNullOrEmpty(settings.MasterPasswordSalt);

        public static void SetPassword(Settings settings, string password) {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            settings.MasterPasswordSalt = Convert.ToBase64String(salt);
            settings.MasterPasswordHash = Convert.ToBase64String(Hash(password, salt));
        }

        public static bool Verify(Settings settings, string password) {
            if (!HasPassword(settings)) return false;
            var hash = Hash(password, Convert.FromBase64String(settings.MasterPasswordSalt));
            return string.Equals(settings.MasterPasswordHash, Convert.ToBase64String(hash), StringComparison.Ordinal);
        }

        static byte[] Hash(string password, byte[] salt) {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(32);
        }
    }
}
