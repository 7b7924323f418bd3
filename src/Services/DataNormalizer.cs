using System;
using System.Collections.Generic;
using System.Linq;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Приводит загруженные данные в порядок: создаёт Id серверам без него, восстанавливает привязки
    /// шаблонов к серверам и заполняет пустые списки.
    /// </summary>
    public static class DataNormalizer {
        /// <summary>Возвращает true, если что-то изменилось и данные нужно сохранить.</summary>
        public static bool Normalize(List<Server> servers, Settings settings) {
            bool changed = false;

            foreach (var server in servers) {
                if (server.Characters == null) {
                    server.Characters = new List<Character>();
                    changed = true;
                }
                if (string.IsNullOrWhiteSpace(server.Id)) {
                    server.Id = Guid.NewGuid().ToString();
                    changed = true;
                }
            }

            if (settings.Lists == null) {
                settings.Lists = new List<LaunchList>();
                changed = true;
            }

            foreach (var list in settings.Lists) {
                if (list.Items == null) {
                    list.Items = new List<string>();
                    changed = true;
                }
                if (servers.Any(s => list.BelongsTo(s))) continue;

                // Шаблон без своего сервера привязывается к серверу, которого касаются все его записи.
                var serverNames = list.Items
                    .Select(item => TemplateKeys.TryParse(item, out var serverName, out _) ? serverName : null)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (serverNames.Count != 1 || serverNames[0] == null) continue;

                var owner = servers.FirstOrDefault(s => string.Equals(s.Name, serverNames[0], StringComparison.OrdinalIgnoreCase));
                if (owner == null) continue;

                list.ServerId = owner.Id;
                changed = true;
            }

            return changed;
        }
    }
}
