/*
 * One game character of a server. The password is kept protected by PasswordProtector and is
 * unprotected only for the editor and the launch.
 */
using System.Runtime.Serialization;

namespace PWOpener.Models
{
    /// <summary>Персонаж: ник, логин, защищённый пароль и описание.</summary>
    [DataContract]
    public sealed class Character
    {
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string Login { get; set; } = "";
        /// <summary>Пароль, защищённый PasswordProtector.</summary>
        [DataMember] public string Password { get; set; } = "";
        [DataMember] public string Description { get; set; } = "";
    }
}
