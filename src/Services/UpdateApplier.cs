/*
 * Runs an update in two processes. StartAndExit, in the running program, checks the staging folder
 * and copies the install folder to a fresh temp folder. It then starts that copy with
 * --apply-update, the staging and install paths, its own process id and the data-folder and
 * minimized flags. The copy enters TryApplyFromArguments, waits for the old process to exit,
 * removes old libraries, copies staging over the install folder, restarts the installed program
 * with the same flags and deletes staging. TryStartPending runs StartAndExit for an update
 * recorded by PendingUpdateStore. StartAndExit itself only starts the copy and does not end the
 * current process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using Serilog;

namespace PWOpener.Services {
    public static class UpdateApplier {
        /// <summary>
        /// Режим, в котором временная копия программы устанавливает новую версию:
        /// ждёт завершения старого процесса и копирует файлы.
        /// </summary>
        public static bool TryApplyFromArguments(string[] args) {
            int index = Array.FindIndex(args, a => string.Equals(a, "--apply-update", StringComparison.OrdinalIgnoreCase));
            // The switch needs three values after it: staging, install and pid. For example, with
            // the switch at index 0 the array must hold at least 4 items, or false is returned.
            if (index < 0 || index + 3 >= args.Length) return false;

            var staging = args[index + 1];
            var install = args[index + 2];
            // An unparsable pid becomes 0, which WaitForProcess treats as a fixed 1.5 s pause.
            int pid = int.TryParse(args[index + 3], out var parsedPid) ? parsedPid : 0;
            var dataDir = FindArgument(args, "--data-dir");
            bool minimized = Array.Exists(args,
                a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));

            try {
                Log.Information("Применение обновления из {Staging} в {Install}", staging, install);
                // The order matters. Waiting comes first so the old process no longer uses the
                // install files, then the copy, then the restart, and cleanup comes last.
                WaitForProcess(pid);
                Apply(staging, install);
                StartApplication(install, dataDir, minimized);
                TryDelete(staging);
                Log.Information("Обновление применено");
                return true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Не удалось применить обновление");
                MessageBox.Show(
                    "Не удалось установить обновление:\n\n" + ex.Message +
                    "\n\nПрограмма будет запущена в текущей версии.",
                    AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Error);
                // The installed program is started even after a failure. True is returned in both
                // cases, and false only means the arguments held no complete update command.
                StartApplication(install, dataDir, minimized);
                return true;
            }
        }

        /// <summary>
        /// Запускает отложенное обновление, скачанное на прошлом сеансе.
        /// Возвращает false, если отложенного обновления нет и программу можно запускать как обычно.
        /// </summary>
        public static bool TryStartPending() {
            var pending = PendingUpdateStore.Load();
            if (pending == null) return false;
            try {
                // The pending record is cleared on success and also on failure, so a broken
                // pending update is not retried on the next launch.
                StartAndExit(pending.StagingDirectory);
                PendingUpdateStore.Clear();
                return true;
            }
            catch (Exception ex) {
                Log.Error(ex, "Не удалось запустить отложенное обновление");
                PendingUpdateStore.Clear();
                return false;
            }
        }

        /// <summary>
        /// Подготавливает и запускает updater. Файлы установки трогает уже другой процесс.
        /// </summary>
        public static void StartAndExit(string stagingDirectory) {
            if (!Directory.Exists(stagingDirectory))
                throw new DirectoryNotFoundException("Папка обновления не найдена: " + stagingDirectory);
            if (!File.Exists(Path.Combine(stagingDirectory, "PWOpener.exe")))
                throw new FileNotFoundException("В архиве обновления нет PWOpener.exe.");

            // The record is cleared before the updater starts, so it does not carry into the next
            // launch even if the steps below throw.
            PendingUpdateStore.Clear();

            // Запуск из временной папки, чтобы файлы установки не были заняты.
            var updaterDirectory = Path.Combine(Path.GetTempPath(), "PWOpenerUpdater-" + Guid.NewGuid().ToString("N"));
            // A new GUID per run gives every updater its own folder, so earlier leftovers do not
            // collide with it.
            CopyDirectory(AppPaths.InstallFolder, updaterDirectory);
            var exe = Path.Combine(updaterDirectory, "PWOpener.exe");
            if (!File.Exists(exe))
                throw new FileNotFoundException("Не удалось подготовить временный экземпляр программы.");

            // For example: --apply-update "C:\stage" "C:\app" 1234, followed by the optional
            // flags.
            string args = "--apply-update " + Quote(stagingDirectory) + " " + Quote(AppPaths.InstallFolder) +
                          " " + Process.GetCurrentProcess().Id;
            if (AppPaths.HasDataFolderOverride)
                args += " --data-dir " + Quote(AppPaths.DataFolder);
            if (App.StartMinimized)
                args += " --minimized";

            Log.Information("Запуск updater-а: {Exe} {Args}", exe, args);
            Process.Start(new ProcessStartInfo {
                FileName = exe,
                Arguments = args,
                WorkingDirectory = updaterDirectory,
                UseShellExecute = false
            });
        }

        static void Apply(string staging, string install) {
            if (!Directory.Exists(staging))
                throw new DirectoryNotFoundException("Папка обновления не найдена: " + staging);

            var libsDir = Path.Combine(install, "libs");
            // The libs folder and top-level dll files are removed before copying, so libraries
            // dropped from the new version do not remain. A dll that cannot be deleted is logged
            // and left in place, and the copy below then tries to overwrite it.
            if (Directory.Exists(libsDir)) Directory.Delete(libsDir, true);

            foreach (var file in Directory.GetFiles(install, "*.dll")) {
                try {
                    File.Delete(file);
                }
                catch (Exception ex) {
                    Log.Warning(ex, "Не удалось удалить старую библиотеку {File}", file);
                }
            }

            CopyDirectory(staging, install);
            Log.Information("Файлы обновления скопированы в {Install}", install);
        }

        static void StartApplication(string install, string dataDirectory, bool minimized) {
            var exe = Path.Combine(install, "PWOpener.exe");
            // If the exe is missing, nothing is started and no error is raised.
            if (!File.Exists(exe)) return;

            string args = "";
            if (!string.IsNullOrWhiteSpace(dataDirectory)) args += "--data-dir " + Quote(dataDirectory) + " ";
            // For example, data dir C:\d with minimized gives --data-dir "C:\d" --minimized. Trim
            // drops the trailing space when minimized is off.
            if (minimized) args += "--minimized";

            Process.Start(new ProcessStartInfo {
                FileName = exe,
                Arguments = args.Trim(),
                WorkingDirectory = install,
                UseShellExecute = true
            });
        }

        static void WaitForProcess(int pid) {
            if (pid <= 0) {
                // Without a usable pid, a fixed 1.5 s pause stands in for waiting on the process.
                Thread.Sleep(1500);
                return;
            }

            var deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline) {
                try {
                    // GetProcessById throws ArgumentException when no process has that id, which
                    // counts as exited. Other errors are ignored, and polling repeats every 250 ms
                    // until the 60 s deadline.
                    using var process = Process.GetProcessById(pid);
                    if (process.HasExited) return;
                }
                catch (ArgumentException) {
                    return;
                }
                catch {
                }

                Thread.Sleep(250);
            }

            throw new TimeoutException("Старый экземпляр программы не завершился за 60 секунд.");
        }

        static void CopyDirectory(string source, string destination) {
            // Copies recursively, subfolders first and then files, overwriting existing files.
            // Files in the destination that are absent from the source are left untouched.
            Directory.CreateDirectory(destination);

            foreach (var subDirectory in Directory.GetDirectories(source)) {
                CopyDirectory(subDirectory, Path.Combine(destination, Path.GetFileName(subDirectory)));
            }

            foreach (var file in Directory.GetFiles(source)) {
                var target = Path.Combine(destination, Path.GetFileName(file));
                File.Copy(file, target, true);
            }
        }

        static void TryDelete(string directory) {
            try {
                if (Directory.Exists(directory)) Directory.Delete(directory, true);
            }
            catch (Exception ex) {
                Log.Debug(ex, "Не удалось удалить временную папку обновления");
            }
        }

        static string FindArgument(string[] args, string name) {
            for (int i = 0; i < args.Length; i++) {
                string arg = args[i];
                // Accepts both "--data-dir value" and "--data-dir=value". The result is null when
                // the name is absent or is the last argument.
                if (string.Equals(arg, name, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    return args[i + 1];

                if (arg.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(name.Length + 1);
            }

            return null;
        }

        static string Quote(string value) {
            var escaped = value.Replace("\"", "\\\"");
            // A trailing backslash is doubled so it does not escape the closing quote. For
            // example, C:\dir\ becomes "C:\dir\\".
            if (escaped.EndsWith("\\", StringComparison.Ordinal)) escaped += "\\";
            return "\"" + escaped + "\"";
        }
    }
}
