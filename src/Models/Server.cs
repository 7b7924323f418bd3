/*
 * A game server: its client executable and its characters. Templates refer to a server by Id and
 * to its characters by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace PWOpener.Models
{
    /// <summary>Сервер игры: путь к клиенту и персонажи.</summary>
    [DataContract]
    public sealed class Server
    {
        [DataMember] public string Id { get; set; } = "";
        [DataMember] public string Name { get; set; } = "";
        [DataMember] public string ElementClientPath { get; set; } = "";
        [DataMember] public List<Character> Characters { get; set; } = new();

        /// <summary>Персонаж с этим ником без учёта регистра или null.</summary>
        public Character FindCharacter(string name)
            => Characters.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
