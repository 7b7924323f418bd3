/*
 * Settings and launch templates, kept in their own file beside the servers. The master password is
 * kept only as a salted PBKDF2 hash (MasterPasswordService).
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PWOpener.Models
{
    /// <summary>Настройки программы и шаблоны запуска.</summary>
    [DataContract]
    public sealed class Settings
    {
        [DataMember] public List<LaunchList> Lists { get; set; } = new();
        [DataMember] public string LastServerName { get; set; } = "";
        [DataMember] public double LaunchIntervalSeconds { get; set; } = 5;
        [DataMember] public bool CheckForUpdates { get; set; } = true;
        [DataMember] public bool RenameClientWindow { get; set; }
        [DataMember] public bool MasterPasswordPromptSeen { get; set; }
        /// <summary>Хеш мастер-пароля (PBKDF2, Base64).</summary>
        [DataMember] public string MasterPasswordHash { get; set; } = "";
        /// <summary>Соль хеша мастер-пароля (Base64).</summary>
        [DataMember] public string MasterPasswordSalt { get; set; } = "";
    }
}
