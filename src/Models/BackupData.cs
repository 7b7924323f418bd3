/*
 * Contents of a .pwbackup file: the exported servers with their characters, passwords in plain
 * text, and the templates bound to those servers. BackupService encrypts it as a whole.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PWOpener.Models
{
    /// <summary>Данные резервной копии.</summary>
    [DataContract]
    public sealed class BackupData
    {
        [DataMember] public List<Server> Servers { get; set; } = new();
        [DataMember] public List<LaunchList> Lists { get; set; } = new();
    }
}
