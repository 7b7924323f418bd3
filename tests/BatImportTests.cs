/*
 * Checks that BatCharacterParser turns the start lines of .bat files into characters with nick,
 * login, password, source file and resolved client path, and that BatImportItem locks and unticks
 * a parsed character the chosen server already has.
 */
using System.IO;
using System.Text;
using PWOpener.Models;
using PWOpener.Services;
using PWOpener.ViewModels;
using Xunit;

namespace PWOpener.Tests
{
    public class BatImportTests
    {
        [Fact]
        public void LaunchLinesOfBatFilesGiveCharactersWithTheirClient()
        {
            using var folder = new TestFolder();
            string clientDir = folder.File("client");
            string first = folder.File("main.bat");
            // The rem line is skipped. The two start lines name no folder, so the client resolves
            // against the folder reached by cd /d %~dp0 then cd client, giving clientDir plus
            // ElementClient.exe.
            File.WriteAllText(first,
                "@echo off\r\n" +
                "cd /d %~dp0\r\n" +
                "cd client\r\n" +
                "rem start ElementClient.exe startbypatcher game:cpw console:1 user:old pwd:old role:Old\r\n" +
                "start ElementClient.exe startbypatcher game:cpw console:1 user:login1 pwd:pass1 role:Hero\r\n" +
                "timeout 5\r\n" +
                "start ElementClient.exe startbypatcher game:cpw console:1 user:login2 pwd:pass2 role:Mage\r\n");
            string quotedClient = Path.Combine(folder.Path, "pw", "elementclient.exe");
            string second = folder.File("twinks.bat");
            // Saved in code page 866 to carry a Cyrillic nick. Lines: a quoted full path, one with
            // no role, a repeat of login1/Hero from main.bat, a %~dp0 path resolving to the same
            // client, and cd /d with start joined by &&.
            File.WriteAllText(second,
                "start \"\" \"" + quotedClient + "\" startbypatcher game:cpw console:1 user:login3 pwd:pass3 role:Лучник\r\n" +
                "start \"\" \"" + quotedClient + "\" startbypatcher game:cpw console:1 user:login4 pwd:pass4\r\n" +
                "start \"\" \"" + quotedClient + "\" startbypatcher game:cpw console:1 user:login1 pwd:pass1 role:Hero\r\n" +
                "start \"\" \"%~dp0pw" + Path.DirectorySeparatorChar + "elementclient.exe\" startbypatcher game:cpw console:1 user:login5 pwd:pass5 role:Druid\r\n" +
                "cd /d " + clientDir + " && start elementclient.exe startbypatcher game:cpw console:1 user:login6 pwd:pass6 role:Rogue\r\n",
                Encoding.GetEncoding(866));

            var parsed = BatCharacterParser.ParseFiles(new[] { first, second });

            // Five of seven start lines remain: the one without role and the repeated Hero are
            // dropped, and order follows files then lines.
            Assert.Equal(5, parsed.Count);
            Assert.Equal(("Hero", "login1", "pass1", "main.bat", first, Path.Combine(clientDir, "ElementClient.exe")),
                (parsed[0].Nick, parsed[0].Login, parsed[0].Password, parsed[0].SourceName, parsed[0].SourceFile, parsed[0].ElementClientPath));
            Assert.Equal(("Mage", "login2", "pass2"), (parsed[1].Nick, parsed[1].Login, parsed[1].Password));
            Assert.Equal(("Лучник", "login3", "pass3", "twinks.bat", quotedClient),
                (parsed[2].Nick, parsed[2].Login, parsed[2].Password, parsed[2].SourceName, parsed[2].ElementClientPath));
            Assert.Equal(("Druid", quotedClient), (parsed[3].Nick, parsed[3].ElementClientPath));
            Assert.Equal(("Rogue", "login6", "pass6", Path.Combine(clientDir, "elementclient.exe")),
                (parsed[4].Nick, parsed[4].Login, parsed[4].Password, parsed[4].ElementClientPath));
        }

        [Fact]
        public void ParsedNickThatTheTargetServerHasIsLockedAndUnticked()
        {
            using var folder = new TestFolder();
            string bat = folder.File("one.bat");
            File.WriteAllText(bat, "start elementclient.exe startbypatcher game:cpw console:1 user:l pwd:p role:Hero\r\n");
            var item = new BatImportItem(BatCharacterParser.ParseFiles(new[] { bat })[0]);
            var server = new Server { Name = "Main", Characters = { new Character { Name = "Hero" } } };

            // Once the server has the nick, the item cannot be selected and setting IsSelected
            // true has no effect; a server without the nick unlocks it and it comes back ticked.
            item.ApplyServer(server);
            item.IsSelected = true;
            Assert.Equal((false, false), (item.CanSelect, item.IsSelected));

            item.ApplyServer(new Server { Name = "Other", Characters = { new Character { Name = "Mage" } } });
            Assert.Equal((true, true), (item.CanSelect, item.IsSelected));
        }
    }
}
