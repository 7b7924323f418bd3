/*
 * Keeps a value under the current user's Run key that starts this program's exe with --minimized,
 * adding --data-dir when a data folder override is set. In test builds the value name carries the
 * channel suffix, so test and release installs keep separate entries. RefreshPathIfEnabled
 * rewrites an existing entry whose command does not begin with the quoted current exe path, for
 * example after the install folder has moved.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Serilog;

namespace PWOpener.Services {
    /// <summary>
    /// Автозапуск с Windows: значение в ключе Run текущего пользователя запускает программу свёрнутой.
    /// </summary>
    public static class AutostartService {
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string ValueName => AppChannel.IsTestBuild ? "PWOpener-" + AppChannel.ChannelName : "PWOpener";

        static string ExePath => Path.Combine(AppPaths.InstallFolder, "PWOpener.exe");

        public static bool IsEnabled() {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            // Enabled only means the value exists; its command text is not checked here.
            return key?.GetValue(ValueName) != null;
        }

        public static void SetEnabled(bool enabled) {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // CreateSubKey opens the key or creates it; disabling passes false so a missing value
            // does not throw.
            if (enabled)
                key.SetValue(ValueName, BuildCommand());
            else
                key.DeleteValue(ValueName, false);
        }

        /// <summary>Переписывает команду автозапуска, если она есть и указывает не на этот exe.</summary>
        public static void RefreshPathIfEnabled() {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            if (!(key?.GetValue(ValueName) is string command)) return;
            // Only the quoted exe prefix is compared, so a differing --data-dir part alone does
            // not trigger a rewrite.
            if (command.StartsWith(Quote(ExePath), StringComparison.OrdinalIgnoreCase)) return;

            key.SetValue(ValueName, BuildCommand());
            Log.Information("Путь автозапуска обновлён: {Command}", BuildCommand());
        }

        static string BuildCommand() {
            var command = Quote(ExePath) + " --minimized";
            if (AppPaths.HasDataFolderOverride)
                command += " --data-dir " + Quote(AppPaths.DataFolder);
            return command;
        }

        /// <summary>Кавычки; обратная косая черта в конце удваивается, чтобы не экранировать кавычку.</summary>
        static string Quote(string value) => "\"" + value + (value.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "") + "\"";
    }
}
