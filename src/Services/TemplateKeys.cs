/*
 * Builds and parses list entries of the form server|character and keeps the saved lists in
 * Settings consistent when a server or character is renamed or removed. Make joins the two names,
 * and TryParse splits them at the first separator. The rename methods rebuild each list, rewriting
 * matching parsed entries and leaving unparsable ones as they are. Names are compared ignoring
 * case, while whole lists are dropped by exact server id.
 */
using System;
using System.Linq;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Запись шаблона — ссылка «сервер|персонаж».
    /// После переименования сервера или персонажа записи в сохранённых списках
    /// перепривязываются к новому имени.
    /// </summary>
    public static class TemplateKeys {
        const char Separator = '|';

        public static string Make(string serverName, string characterName) {
            // No escaping is done. For example, Make("A", "B|C") gives "A|B|C", which TryParse
            // splits back into "A" and "B|C".
            return serverName + Separator + characterName;
        }

        public static bool TryParse(string key, out string serverName, out string characterName) {
            serverName = "";
            characterName = "";
            if (string.IsNullOrEmpty(key)) return false;

            // Делим по первому разделителю: всё после него — имя персонажа.
            int separator = key.IndexOf(Separator);
            // This rejects keys whose separator is missing (-1), first (empty server) or last
            // (empty character). For example, "|Bob" and "Srv|" fail, while "Srv|Bob" gives Srv
            // and Bob.
            if (separator <= 0 || separator == key.Length - 1) return false;

            serverName = key.Substring(0, separator);
            characterName = key.Substring(separator + 1);
            return true;
        }

        public static void RenameServer(Settings settings, string oldName, string newName) {
            // Empty old names and exactly equal names are skipped. A change only in case still
            // runs and rewrites the matching entries.
            if (string.IsNullOrEmpty(oldName) || oldName == newName) return;
            foreach (var list in settings.Lists) {
                // Each list is replaced by a new list rather than edited in place. Non-matching
                // and unparsable items are copied unchanged.
                list.Items = list.Items.Select(item => {
                    return TryParse(item, out var server, out var character) &&
                           string.Equals(server, oldName, StringComparison.OrdinalIgnoreCase)
                        ? Make(newName, character) : item;
                }).ToList();
            }
        }

        public static void RenameCharacter(Settings settings, string serverName, string oldName, string newName) {
            if (string.IsNullOrEmpty(oldName) || oldName == newName) return;
            foreach (var list in settings.Lists) {
                list.Items = list.Items.Select(item => {
                    // Both the server and the old character must match ignoring case. The
                    // rewritten key uses the given serverName, so its spelling replaces the stored
                    // one.
                    return TryParse(item, out var server, out var character) &&
                           string.Equals(server, serverName, StringComparison.OrdinalIgnoreCase) &&
                           string.Equals(character, oldName, StringComparison.OrdinalIgnoreCase)
                        ? Make(serverName, newName) : item;
                }).ToList();
            }
        }

        /// <summary>
        /// Удаляет запись клиента из сохранённых списков.
        /// </summary>
        public static void RemoveCharacter(Settings settings, string serverName, string characterName) {
            var key = Make(serverName, characterName);
            foreach (var list in settings.Lists) {
                // The match is on the whole key ignoring case, so removing Srv|Bob also removes
                // srv|bob.
                list.Items.RemoveAll(item => string.Equals(item, key, StringComparison.OrdinalIgnoreCase));
            }
        }

        public static void RemoveServer(Settings settings, Server server) {
            // Привязка по идентификатору сервера, а не по имени.
            settings.Lists.RemoveAll(list => string.Equals(list.ServerId, server.Id, StringComparison.Ordinal));
        }
    }
}
