/*
 * Covers password protection round trips, the folder and command line GameLauncher gives the
 * client, how CharacterMatcher ranks window titles against a nick, and AutostartService's entry
 * under the user's Run key.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using PWOpener.Models;
using PWOpener.Services;
using Xunit;

namespace PWOpener.Tests
{
    public class LaunchTests
    {
        [Fact]
        public void PasswordSurvivesProtectionAndIsNotStoredPlain()
        {
            // Protection must change and hide the text, and empty input maps to empty output in
            // both directions.
            string stored = PasswordProtector.Protect("s3cret!");
            Assert.NotEqual("s3cret!", stored);
            Assert.DoesNotContain("s3cret", stored);
            Assert.Equal("s3cret!", PasswordProtector.Unprotect(stored));
            Assert.Equal("", PasswordProtector.Protect(""));
            Assert.Equal("", PasswordProtector.Unprotect(""));
        }

        [Fact]
        public void ClientStartsInItsFolderWithTheLoginPlainPasswordAndNick()
        {
            using var folder = new TestFolder();
            // The client is a shell script made executable by chmod; it records its working folder
            // and each argument on its own line.
            string clientDir = Directory.CreateDirectory(folder.File("element")).FullName;
            string client = Path.Combine(clientDir, "elementclient.exe");
            string record = folder.File("received.txt");
            // Стенд клиента: записывает рабочую папку и полученные аргументы.
            File.WriteAllText(client, "#!/bin/sh\npwd > '" + record + "'\nprintf '%s\\n' \"$@\" >> '" + record + "'\n");
            Process.Start("chmod", "+x \"" + client + "\"").WaitForExit();

            var server = new Server { Id = "1", Name = "Main", ElementClientPath = client };
            var character = new Character { Name = "Анна", Login = "anna", Password = PasswordProtector.Protect("pa$$") };
            // Start receives the protected password; ten seconds give the script time to write its
            // record before it is read.
            using (var process = new GameLauncher().Start(server, character, false))
                Assert.True(process.WaitForExit(10000));

            var lines = File.ReadAllLines(record);
            Assert.Equal(clientDir, lines[0]);
            // First line is the client's folder; then the fixed startbypatcher arguments, followed
            // by user, the decrypted pwd and role taken from the character's Name.
            Assert.Equal(new[] { "startbypatcher", "game:cpw", "console:1", "user:anna", "pwd:pa$$", "role:Анна" }, lines.Skip(1));
        }

        [Fact]
        public void WindowTitlesScoreByHowTheyHoldTheNick()
        {
            // An exact, case-insensitive title outranks the nick as a separate word, which
            // outranks the nick inside a longer word; a title without it or an empty one scores 0.
            // In Hannah - Ann the separate word wins over the earlier inner hit.
            int exact = CharacterMatcher.Score("anna", "Anna");
            int word = CharacterMatcher.Score("Perfect World [Anna]", "Anna");
            int inside = CharacterMatcher.Score("Anna", "Ann");
            Assert.Equal(0, CharacterMatcher.Score("Perfect World", "Anna"));
            Assert.Equal(0, CharacterMatcher.Score("", "Anna"));
            Assert.True(exact > word && word > inside && inside > 0);
            Assert.Equal(word, CharacterMatcher.Score("Hannah - Ann", "Ann"));
            // Бонус ScoreWindow (+20) не поднимает совпадение внутри слова до отдельного слова.
            Assert.True(exact <= 100 && inside + 20 < word);
        }

        [Fact]
        public void AutostartIsSetClearedAndRefreshedWhenItsPathIsStale()
        {
            const string runKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
            string exe = "\"" + Path.Combine(AppPaths.InstallFolder, "PWOpener.exe") + "\"";
            try
            {
                // Disabling first gives a known state, and refreshing while disabled must not
                // create the entry.
                AutostartService.SetEnabled(false);
                AutostartService.RefreshPathIfEnabled();
                Assert.False(AutostartService.IsEnabled());

                AutostartService.SetEnabled(true);
                Assert.True(AutostartService.IsEnabled());
                using (var key = Registry.CurrentUser.OpenSubKey(runKey, true))
                {
                    // The value is the quoted install path followed by --minimized; an old path is
                    // then written to mimic a moved install, which the refresh must replace.
                    Assert.StartsWith(exe + " --minimized", (string)key.GetValue("PWOpener"));
                    key.SetValue("PWOpener", "\"C:\\Old\\PWOpener.exe\" --minimized");
                }

                AutostartService.RefreshPathIfEnabled();
                using (var key = Registry.CurrentUser.OpenSubKey(runKey))
                    Assert.StartsWith(exe + " --minimized", (string)key.GetValue("PWOpener"));

                AutostartService.SetEnabled(false);
                Assert.False(AutostartService.IsEnabled());
            }
            finally
            {
                // Runs even when an assert fails, so the user's Run key is not left with the
                // entry.
                AutostartService.SetEnabled(false);
            }
        }
    }
}
