/*
 * Exercises the backup round trip: servers and templates of one installation are packed by
 * BackupService.Create, written to a file under a master password, loaded back, turned into an
 * import plan and applied to another installation's servers and settings. The tests also pin the
 * master-password hash check, the refusal of wrong passwords and foreign files, and the free name
 * given to an imported server whose name is taken, with its template keys following that name.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PWOpener.Models;
using PWOpener.Services;
using Xunit;

namespace PWOpener.Tests
{
    public class BackupTests
    {
        [Fact]
        public void MasterPasswordIsVerifiedAndAWrongOneRefused()
        {
            // A fresh Settings has no hash, so even an empty string must fail verification instead
            // of matching an absent hash.
            var settings = new Settings();
            Assert.False(MasterPasswordService.HasPassword(settings));
            Assert.False(MasterPasswordService.Verify(settings, ""));

            MasterPasswordService.SetPassword(settings, "correct horse");
            Assert.True(MasterPasswordService.HasPassword(settings));
            // The stored hash must not hold the plain text, and verification is case-sensitive, as
            // the capitalised variant shows.
            Assert.DoesNotContain("correct", settings.MasterPasswordHash);
            Assert.True(MasterPasswordService.Verify(settings, "correct horse"));
            Assert.False(MasterPasswordService.Verify(settings, "Correct horse"));
        }

        /// <summary>
        /// Three protected passwords over two servers. Only the first template's ServerId names a
        /// server in this list, and the import below counts one template.
        /// </summary>
        private static (List<Server> Servers, Settings Settings) SourceInstallation()
        {
            var main = new Server
            {
                Id = "main-id", Name = "Main", ElementClientPath = @"C:\PW\elementclient.exe",
                Characters =
                {
                    new Character { Name = "Hero", Login = "hero", Password = PasswordProtector.Protect("p1"), Description = "танк" },
                    new Character { Name = "Mage", Login = "mage", Password = PasswordProtector.Protect("p2") }
                }
            };
            var twinks = new Server
            {
                Id = "twinks-id", Name = "Twinks",
                Characters = { new Character { Name = "Bot", Login = "bot", Password = PasswordProtector.Protect("p3") } }
            };
            var settings = new Settings();
            settings.Lists.Add(new LaunchList { Name = "Утро", ServerId = "main-id", Items = { "Main|Hero", "Main|Mage" } });
            settings.Lists.Add(new LaunchList { Name = "Чужой", ServerId = "other-id", Items = { "Other|X" } });
            return (new List<Server> { main, twinks }, settings);
        }

        [Fact]
        public void ExportedServersImportIntoAnotherInstallationWithPasswordsAndTemplates()
        {
            using var folder = new TestFolder();
            var source = SourceInstallation();
            string file = folder.File(BackupService.SuggestFileName());
            Assert.EndsWith(".pwbackup", file);

            BackupData exported = BackupService.Create(source.Servers, source.Settings);
            BackupService.Save(exported, file, "master-pass");
            // No character name may appear in the saved file, so the whole content is expected to
            // be encrypted, not only the passwords.
            Assert.DoesNotContain("Hero", File.ReadAllText(file));

            BackupData loaded = BackupService.Load(file, "master-pass");
            // With no existing names, each server is planned as new and selected; tuples read
            // (name, character count, exists, selected).
            var plan = BackupImportService.BuildPlan(loaded, new string[0]);
            Assert.Equal(new[] { ("Main", 2, false, true), ("Twinks", 1, false, true) },
                plan.Select(p => (p.Name, p.CharacterCount, p.Exists, p.IsSelected)));

            var servers = new List<Server>();
            var settings = new Settings();
            // Apply appends to empty collections. The imported server gets a fresh Id, keeps its
            // client path, passwords and descriptions, and its template is rebound to it with keys
            // rebuilt from its name and nicks.
            ImportResult result = BackupImportService.Apply(loaded, plan, servers, settings);

            Assert.Equal(new[] { "Main", "Twinks" }, result.ServerNames);
            Assert.Equal((3, 1), (result.CharacterCount, result.TemplateCount));
            var main = servers[0];
            Assert.NotEqual("main-id", main.Id);
            Assert.Equal(@"C:\PW\elementclient.exe", main.ElementClientPath);
            Assert.Equal(new[] { "p1", "p2" }, main.Characters.Select(c => PasswordProtector.Unprotect(c.Password)));
            Assert.Equal("танк", main.FindCharacter("Hero").Description);
            var template = Assert.Single(settings.Lists);
            Assert.True(template.BelongsTo(main));
            Assert.Equal(main.Characters.Select(c => TemplateKeys.Make(main.Name, c.Name)), template.Items);
        }

        [Fact]
        public void LoadRefusesAWrongPasswordAndAForeignFile()
        {
            using var folder = new TestFolder();
            var source = SourceInstallation();
            string file = folder.File("backup.pwbackup");
            BackupService.Save(BackupService.Create(source.Servers, source.Settings), file, "master-pass");

            // One changed letter must fail with a wrong-master-password message, distinct from the
            // message for a file that is no backup.
            var wrong = Assert.Throws<InvalidDataException>(() => BackupService.Load(file, "master-pasS"));
            Assert.Contains("Неверный мастер-пароль", wrong.Message);

            string foreign = folder.File("notes.pwbackup");
            File.WriteAllText(foreign, "просто текст, а не резервная копия");
            var notBackup = Assert.Throws<InvalidDataException>(() => BackupService.Load(foreign, "master-pass"));
            Assert.Contains("не является резервной копией", notBackup.Message);
        }

        [Fact]
        public void ServerWhoseNameIsTakenIsAddedUnderAFreeNameWithItsTemplateKeys()
        {
            var source = SourceInstallation();
            // Only Main is exported. Locally main differs only in case and Main (2) is taken too,
            // so the plan marks it as existing and Apply settles on Main (3).
            BackupData backup = BackupService.Create(source.Servers.Take(1), source.Settings);
            var existing = new Server { Id = "here", Name = "main" };
            var taken = new Server { Id = "here-2", Name = "Main (2)" };
            var servers = new List<Server> { existing, taken };
            var settings = new Settings();
            settings.Lists.Add(new LaunchList { Name = "Утро", ServerId = "here", Items = { "main|Local" } });

            var plan = BackupImportService.BuildPlan(backup, servers.Select(s => s.Name));
            Assert.True(Assert.Single(plan).Exists);
            ImportResult result = BackupImportService.Apply(backup, plan, servers, settings);

            Assert.Equal(new[] { "Main (3)" }, result.ServerNames);
            Assert.Equal(3, servers.Count);
            // The local template keeps its keys; the imported one is appended second, with keys
            // rewritten to Main (3) and ServerId set to the added server.
            Assert.Equal(new[] { "main|Local" }, settings.Lists[0].Items);
            Assert.Equal(new[] { "Main (3)|Hero", "Main (3)|Mage" }, settings.Lists[1].Items);
            Assert.Equal(servers[2].Id, settings.Lists[1].ServerId);
        }
    }
}
