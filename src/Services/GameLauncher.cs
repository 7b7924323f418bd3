using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PWOpener.Models;
using Serilog;

namespace PWOpener.Services {
    /// <summary>
    /// Запускает клиент игры за персонажа: startbypatcher с логином, паролем и ником.
    /// </summary>
    public sealed class GameLauncher {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetWindowText(IntPtr hwnd, string text);

        /// <summary>
        /// Запускает server.ElementClientPath в его папке. С renameWindow окно клиента, когда оно
        /// появится, получает ник персонажа; это идёт в фоне и не задерживает запуск.
        /// </summary>
        public Process Start(Server server, Character character, bool renameWindow) {
            var password = PasswordProtector.Unprotect(character.Password);
            var process = Process.Start(new ProcessStartInfo {
                FileName = server.ElementClientPath,
                Arguments = "startbypatcher game:cpw console:1 user:" + character.Login +
                            " pwd:" + password + " role:" + character.Name,
                WorkingDirectory = Path.GetDirectoryName(server.ElementClientPath),
                UseShellExecute = false
            }) ?? throw new InvalidOperationException("Клиент не запустился: " + server.ElementClientPath);

            Log.Information("Запущен клиент персонажа {Name} (PID {Pid})", character.Name, process.Id);
            if (renameWindow)
                _ = Task.Run(() => RenameWindow(process, character.Name));
            return process;
        }

        static void RenameWindow(Process process, string title) {
            try {
                // Ждём главное окно клиента не дольше двух минут.
                for (int i = 0; i < 240 && !process.HasExited; i++) {
                    process.Refresh();
                    if (process.MainWindowHandle != IntPtr.Zero) {
                        SetWindowText(process.MainWindowHandle, title);
                        return;
                    }
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось переименовать окно клиента {Name}", title);
            }
        }
    }
}
