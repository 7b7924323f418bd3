/*
 * Builds, writes and reads encrypted backups of servers and their templates. Create copies servers
 * with passwords unprotected and collects the templates bound to them; Save serializes that to
 * JSON, encrypts it and appends an HMAC; Load checks the marker and the HMAC before decrypting.
 * One PBKDF2 run over the password and salt yields 64 bytes: the first 32 are the AES key, the
 * last 32 the HMAC key. Import reuses Copy with a protecting function.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Резервная копия выбранных серверов для переноса на другой компьютер. Файл зашифрован
    /// AES-256 ключом из мастер-пароля (PBKDF2) и подписан HMAC-SHA256: неверный пароль
    /// или испорченный файл не откроются.
    /// Формат: метка, соль, IV, шифротекст, HMAC.
    /// </summary>
    public static class BackupService {
        /// <summary>
        /// Save and Load must use the same count, or existing backups no longer derive the same
        /// keys.
        /// </summary>
        const int Iterations = 100000;
        const int SaltSize = 16;
        const int IvSize = 16;
        const int MacSize = 32;
        /// <summary>
        /// Fixed marker at the start of every backup; Load rejects files that do not begin with it.
        /// </summary>
        static readonly byte[] Magic = Encoding.ASCII.GetBytes("PWOBACKUP1");

        /// <summary>Имя файла по умолчанию с сегодняшней датой.</summary>
        public static string SuggestFileName() => "PWOpener-" + DateTime.Now.ToString("yyyy-MM-dd") + ".pwbackup";

        /// <summary>
        /// Серверы с персонажами и их шаблоны. Пароли расшифровываются: защита Windows не откроется
        /// на другом компьютере.
        /// </summary>
        public static BackupData Create(IEnumerable<Server> servers, Settings settings) {
            var data = new BackupData();
            foreach (var server in servers) {
                data.Servers.Add(Copy(server, server.Id, server.Name, PasswordProtector.Unprotect));
                // Only templates bound to an exported server are taken; global templates are left
                // out.
                data.Lists.AddRange(settings.Lists.Where(list => list.BelongsTo(server)));
            }
            return data;
        }

        public static void Save(BackupData data, string path, string masterPassword) {
            byte[] plain;
            using (var json = new MemoryStream()) {
                new DataContractJsonSerializer(typeof(BackupData)).WriteObject(json, data);
                plain = json.ToArray();
            }

            var salt = new byte[SaltSize];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
            // A fresh salt per save gives each file its own keys even with the same master
            // password.
            var keys = DeriveKeys(masterPassword, salt);

            using var aes = Aes.Create();
            aes.Key = keys.Take(32).ToArray();
            // The random IV is stored in the file so Load can restore it.
            aes.GenerateIV();
            byte[] cipher;
            using (var encryptor = aes.CreateEncryptor()) cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);

            // The HMAC covers marker, salt, IV and ciphertext, so a change in any of these bytes
            // fails verification.
            var content = Magic.Concat(salt).Concat(aes.IV).Concat(cipher).ToArray();
            using var hmac = new HMACSHA256(keys.Skip(32).ToArray());
            File.WriteAllBytes(path, content.Concat(hmac.ComputeHash(content)).ToArray());
        }

        /// <summary>Читает резервную копию; при неверном пароле или чужом файле бросает исключение с понятным текстом.</summary>
        public static BackupData Load(string path, string password) {
            var bytes = File.ReadAllBytes(path);
            // The header is marker plus salt plus IV: 10 + 16 + 16 = 42 bytes, so a file shorter
            // than 74 bytes cannot hold a header and a MAC.
            int header = Magic.Length + SaltSize + IvSize;
            if (bytes.Length < header + MacSize || !bytes.Take(Magic.Length).SequenceEqual(Magic))
                throw new InvalidDataException("Файл не является резервной копией PW Opener.");

            var keys = DeriveKeys(password, bytes.Skip(Magic.Length).Take(SaltSize).ToArray());
            using var hmac = new HMACSHA256(keys.Skip(32).ToArray());
            // The MAC is checked before decryption, so a wrong password shows up as a MAC mismatch
            // rather than a padding error.
            var mac = hmac.ComputeHash(bytes, 0, bytes.Length - MacSize);
            if (!mac.SequenceEqual(bytes.Skip(bytes.Length - MacSize)))
                throw new InvalidDataException("Неверный мастер-пароль или файл повреждён.");

            using var aes = Aes.Create();
            aes.Key = keys.Take(32).ToArray();
            aes.IV = bytes.Skip(Magic.Length + SaltSize).Take(IvSize).ToArray();
            byte[] plain;
            using (var decryptor = aes.CreateDecryptor())
                plain = decryptor.TransformFinalBlock(bytes, header, bytes.Length - header - MacSize);
            using var json = new MemoryStream(plain);
            return (BackupData)new DataContractJsonSerializer(typeof(BackupData)).ReadObject(json);
        }

        /// <summary>Копия сервера с персонажами; пароли проходят через password.</summary>
        internal static Server Copy(Server server, string id, string name, Func<string, string> password) {
            return new Server {
                Id = id,
                Name = name,
                ElementClientPath = server.ElementClientPath,
                Characters = server.Characters.Select(c => new Character {
                    Name = c.Name,
                    Login = c.Login,
                    Password = password(c.Password),
                    Description = c.Description
                }).ToList()
            };
        }

        /// <summary>64 байта: ключ AES и ключ HMAC.</summary>
        static byte[] DeriveKeys(string password, byte[] salt) {
            using var pbkdf2 = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256);
            return pbkdf2.GetBytes(64);
        }
    }
}
