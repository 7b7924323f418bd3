/*
 * Tests DataStore persistence to a data folder, DataNormalizer's repair of ids, null collections
 * and template bindings, and TemplateKeys keeping the server|nick keys in step as servers and
 * characters are renamed or removed.
 */
using System.Collections.Generic;
using System.Linq;
using PWOpener.Models;
using PWOpener.Services;
using Xunit;

namespace PWOpener.Tests
{
    public class DataTests
    {
        [Fact]
        public void ServersAndTemplatesSavedToTheDataFolderLoadBackTheSame()
        {
            using var folder = new TestFolder();
            // An empty folder yields no servers and settings with CheckForUpdates defaulting to
            // true.
            var store = new DataStore(folder.Path);
            Assert.Empty(store.LoadServers());
            Assert.True(store.LoadSettings().CheckForUpdates);

            var servers = new List<Server>
            {
                new Server
                {
                    Id = "id-1", Name = "Main", ElementClientPath = @"C:\PW\element\elementclient.exe",
                    Characters = { new Character { Name = "Анна", Login = "anna", Password = "protected", Description = "жрец" } }
                }
            };
            var settings = new Settings { LaunchIntervalSeconds = 2.5, RenameClientWindow = true, LastServerName = "Main" };
            settings.Lists.Add(new LaunchList { Name = "Утро", ServerId = "id-1", Items = { TemplateKeys.Make("Main", "Анна") } });
            store.SaveServers(servers);
            store.SaveSettings(settings);

            // A second store on the same folder reads what the first wrote; Normalize returning
            // false means nothing needed repair.
            var reloaded = new DataStore(folder.Path);
            var loadedServers = reloaded.LoadServers();
            var loadedSettings = reloaded.LoadSettings();
            Assert.False(DataNormalizer.Normalize(loadedServers, loadedSettings));

            var server = Assert.Single(loadedServers);
            Assert.Equal(("id-1", "Main", @"C:\PW\element\elementclient.exe"), (server.Id, server.Name, server.ElementClientPath));
            // Nick lookup ignores case, so АННА finds Анна.
            var character = server.FindCharacter("АННА");
            Assert.Equal(("Анна", "anna", "protected", "жрец"), (character.Name, character.Login, character.Password, character.Description));
            Assert.Equal((2.5, true, "Main", true), (loadedSettings.LaunchIntervalSeconds, loadedSettings.RenameClientWindow,
                loadedSettings.LastServerName, loadedSettings.CheckForUpdates));
            var list = Assert.Single(loadedSettings.Lists);
            Assert.True(list.BelongsTo(server));
            Assert.Equal(new[] { "Main|Анна" }, list.Items);
        }

        [Fact]
        public void NormalizerGivesIdsAndBindsTemplatesWhoseKeysNameOneServer()
        {
            // An empty Id and null collections are filled in, and Normalize returns true because
            // it changed something.
            var first = new Server { Id = "", Name = "Alpha", Characters = null };
            var second = new Server { Id = "beta-id", Name = "Beta" };
            var settings = new Settings { Lists = null };
            Assert.True(DataNormalizer.Normalize(new List<Server> { first, second }, settings));
            Assert.False(string.IsNullOrEmpty(first.Id));
            Assert.NotNull(first.Characters);
            Assert.NotNull(settings.Lists);

            // A template with no ServerId or a dangling one is bound to the single server its keys
            // name, ignoring case; keys naming two servers leave it global, and null Items become
            // a list. The third pass finds nothing to change.
            var global = new LaunchList { Name = "Global", Items = { "alpha|Ann", "ALPHA|Bob" } };
            var dangling = new LaunchList { Name = "Dangling", ServerId = "gone", Items = { "Beta|Eve" } };
            var mixed = new LaunchList { Name = "Mixed", Items = { "Alpha|Ann", "Beta|Eve" } };
            var empty = new LaunchList { Name = "Empty", Items = null };
            settings.Lists.AddRange(new[] { global, dangling, mixed, empty });

            Assert.True(DataNormalizer.Normalize(new List<Server> { first, second }, settings));
            Assert.Equal(first.Id, global.ServerId);
            Assert.Equal("beta-id", dangling.ServerId);
            Assert.True(mixed.IsGlobal);
            Assert.NotNull(empty.Items);
            Assert.False(DataNormalizer.Normalize(new List<Server> { first, second }, settings));
        }

        [Fact]
        public void TemplateKeysFollowRenamesAndRemovals()
        {
            var alpha = new Server { Id = "a", Name = "Alpha" };
            var own = new LaunchList { Name = "Own", ServerId = "a", Items = { "Alpha|Ann", "Alpha|Bob", "Beta|Ann" } };
            var other = new LaunchList { Name = "Other", ServerId = "b", Items = { "Beta|Ann" } };
            var settings = new Settings { Lists = { own, other } };

            // The old name matches ignoring case, and only that server's keys change; the Beta key
            // in the same list stays.
            TemplateKeys.RenameServer(settings, "alpha", "Gamma");
            Assert.Equal(new[] { "Gamma|Ann", "Gamma|Bob", "Beta|Ann" }, own.Items);

            // Only keys matching both the server and the nick, case-insensitively, are renamed.
            TemplateKeys.RenameCharacter(settings, "Gamma", "ann", "Anna");
            Assert.Equal(new[] { "Gamma|Anna", "Gamma|Bob", "Beta|Ann" }, own.Items);
            Assert.Equal(new[] { "Beta|Ann" }, other.Items);

            TemplateKeys.RemoveCharacter(settings, "gamma", "BOB");
            Assert.Equal(new[] { "Gamma|Anna", "Beta|Ann" }, own.Items);

            // TryParse splits at the first separator, so later pipes stay in the nick.
            Assert.False(TemplateKeys.TryParse("NoSeparator", out _, out _));
            Assert.True(TemplateKeys.TryParse("Srv|Nick|x", out var serverName, out var nick));
            Assert.Equal(("Srv", "Nick|x"), (serverName, nick));

            // Templates whose ServerId is the removed server's Id are dropped; the others stay.
            TemplateKeys.RemoveServer(settings, alpha);
            Assert.Equal(new[] { other }, settings.Lists.ToArray());
        }
    }
}
