/*
 * A launch template: a named set of TemplateKeys "server|character" keys. A template with a
 * ServerId belongs to that server; one without is global and shown for every server.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace PWOpener.Models
{
    /// <summary>Шаблон запуска: набор отмечаемых персонажей.</summary>
    [DataContract]
    public sealed class LaunchList
    {
        [DataMember] public string Name { get; set; } = "";
        /// <summary>Id сервера шаблона; пусто — общий шаблон.</summary>
        [DataMember] public string ServerId { get; set; }
        /// <summary>Ключи TemplateKeys «сервер|персонаж».</summary>
        [DataMember] public List<string> Items { get; set; } = new();

        public bool IsGlobal => string.IsNullOrEmpty(ServerId);

        public bool BelongsTo(Server server)
            => !IsGlobal && string.Equals(ServerId, server.Id, StringComparison.Ordinal);
    }
}
