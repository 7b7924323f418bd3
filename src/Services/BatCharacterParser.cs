/*
 * Reads bat files line by line and turns each line carrying both user: and role: into an import
 * character, tracking the current directory across cd lines so relative exe paths resolve the way
 * cmd would resolve them. Nicks are unique across all given files, case-insensitively: a later
 * line with a nick already seen is skipped. The password comes from pwd: and is empty when that is
 * absent; a line with no exe gives an empty client path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Находит персонажей в bat-файлах запуска клиента: каждая строка вида
    /// start ElementClient.exe startbypatcher game:cpw console:1 user:ЛОГИН pwd:ПАРОЛЬ role:НИК
    /// даёт одного персонажа.
    /// </summary>
    public static class BatCharacterParser {
        // Папка кончается на && или &: cmd выполняет остаток строки уже в ней.
        static readonly Regex ChangeDirectory = new(@"^(?:cd|chdir)(?:\s+/d)?\s+([^&]+)(?:&&?(.*))?$", RegexOptions.IgnoreCase);
        static readonly Regex Executable = new(@"""([^""]+\.exe)""|(\S+\.exe)\b", RegexOptions.IgnoreCase);
        static readonly Regex User = new(@"\buser:(\S+)", RegexOptions.IgnoreCase);
        static readonly Regex Password = new(@"\bpwd:(\S+)", RegexOptions.IgnoreCase);
        static readonly Regex Role = new(@"\brole:(\S+)", RegexOptions.IgnoreCase);

        public static List<BatImportCharacter> ParseFiles(IEnumerable<string> paths) {
            var characters = new List<BatImportCharacter>();
            var nicks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths) {
                string batFolder = Path.GetDirectoryName(Path.GetFullPath(path));
                // The directory starts at the bat file's own folder for every file and changes
                // only on cd lines.
                string directory = batFolder;
                foreach (var rawLine in ReadText(path).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)) {
                    // %~dp0 — папка самого bat-файла, где бы он ни стоял в строке.
                    var line = rawLine.Trim().TrimStart('@').Replace("%~dp0", batFolder + Path.DirectorySeparatorChar);
                    if (line.StartsWith("rem ", StringComparison.OrdinalIgnoreCase) || line.StartsWith("::", StringComparison.Ordinal)) continue;

                    var cd = ChangeDirectory.Match(line);
                    if (cd.Success) {
                        var target = cd.Groups[1].Value.Trim().Trim('"');
                        // Path.Combine keeps an absolute target as is, so cd /d D:\PW sets D:\PW,
                        // while cd element moves into a subfolder of the current directory.
                        directory = Path.GetFullPath(Path.Combine(directory, target));
                        // The part after && or & is parsed further as the launch line; a plain cd
                        // leaves an empty line that yields nothing.
                        line = cd.Groups[2].Value.Trim();
                    }

                    var user = User.Match(line);
                    var role = Role.Match(line);
                    // nicks.Add runs only when both matches succeed, so a line without user: does
                    // not reserve its nick.
                    if (!user.Success || !role.Success || !nicks.Add(role.Groups[1].Value)) continue;

                    var exe = Executable.Match(line);
                    var exePath = exe.Success ? (exe.Groups[1].Success ? exe.Groups[1].Value : exe.Groups[2].Value) : "";
                    characters.Add(new BatImportCharacter {
                        Nick = role.Groups[1].Value,
                        Login = user.Groups[1].Value,
                        Password = Password.Match(line).Groups[1].Value,
                        SourceName = Path.GetFileName(path),
                        SourceFile = path,
                        ElementClientPath = exePath.Length == 0 ? "" : Path.GetFullPath(Path.Combine(directory, exePath))
                    });
                }
            }
            return characters;
        }

        /// <summary>
        /// cmd читает bat-файлы в кодировке консоли (866 в русской Windows); файл, который
        /// читается как UTF-8 без ошибок, считается UTF-8.
        /// </summary>
        static string ReadText(string path) {
            var bytes = File.ReadAllBytes(path);
            try {
                // The strict decoder throws on invalid bytes, which sends the file to code page
                // 866; a leading BOM is dropped.
                return new UTF8Encoding(false, true).GetString(bytes).TrimStart('\uFEFF');
            }
            catch (DecoderFallbackException) {
                return Encoding.GetEncoding(866).GetString(bytes);
            }
        }
    }
}
