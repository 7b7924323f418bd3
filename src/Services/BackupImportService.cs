using System;
using System.Collections.Generic;
using System.Linq;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Импорт резервной копии: каждый выбранный сервер добавляется новым, с новым Id, ничего не
    /// перезаписывается. Занятое имя заменяется свободным вида «Имя (2)».
    /// </summary>
    public static class BackupImportService {
        public static List<ImportPlanItem> BuildPlan(BackupData backup, IEnumerable<string> existingServerNames) {
            var existing = new HashSet<string>(existingServerNames, StringComparer.OrdinalIgnoreCase);
            return backup.Servers.Select(server => new ImportPlanItem(server, existing.Contains(server.Name))).ToList();
        }

        /// <summary>
        /// Добавляет выбранные серверы в servers, а их шаблоны в settings. Пароли снова
        /// защищаются для этого пользователя.
        /// </summary>
        public static ImportResult Apply(BackupData backup, IEnumerable<ImportPlanItem> selectedItems,
            List<Server> servers, Settings settings) {
            var result = new ImportResult();
            foreach (var item in selectedItems) {
                var source = item.Server;
                var server = BackupService.Copy(source, Guid.NewGuid().ToString(), FreeName(source.Name, servers), PasswordProtector.Protect);

                // Шаблоны переходят к новому серверу, их записи — к его новому имени.
                var imported = new Settings {
                    Lists = backup.Lists.Where(list => list.BelongsTo(source))
                        .Select(list => new LaunchList { Name = list.Name, ServerId = server.Id, Items = list.Items.ToList() })
                        .ToList()
                };
                TemplateKeys.RenameServer(imported, source.Name, server.Name);

                servers.Add(server);
                settings.Lists.AddRange(imported.Lists);
                result.ServerNames.Add(server.Name);
                result.CharacterCount += server.Characters.Count;
                result.TemplateCount += imported.Lists.Count;
            }
            return result;
        }

        static string FreeName(string name, List<Server> servers) {
            var candidate = name;
            for (int number = 2; servers.Any(s => string.Equals(s.Name, candidate, StringComparison.OrdinalIgnoreCase)); number++)
                candidate = name + " (" + number + ")";
            return candidate;
        }
    }
}
