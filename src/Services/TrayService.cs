/*
 * Owns the tray icon and its context menu and turns user clicks into events that other code
 * subscribes to. UpdateRunning stores the current client names and sets the tooltip. The menu is
 * rebuilt from that stored list each time it opens, so it shows the last update without being
 * refreshed on every change. Double-click, left-click and the Expand item raise OpenRequested, and
 * a balloon click raises UpdateNotificationClicked. Dispose removes the icon and frees the
 * in-memory icon stream.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Hardcodet.Wpf.TaskbarNotification;
using Serilog;

namespace PWOpener.Services {
    /// <summary>
    /// Иконка в системном трее с меню списка запущенных клиентов.
    /// Позволяет свернуть программу в трей, когда основное окно не нужно.
    /// </summary>
    public sealed class TrayService : IDisposable {
        readonly TaskbarIcon _notifyIcon;
        /// <summary>
        /// Holds the names from the last UpdateRunning call and is read when the menu opens.
        /// </summary>
        readonly List<string> _running = new();
        /// <summary>
        /// Stays open as long as the Icon built from it and is disposed in Dispose.
        /// </summary>
        MemoryStream _iconStream;

        public event EventHandler OpenRequested;
        public event EventHandler ExitRequested;
        public event EventHandler<string> RunningItemActivated;
        public event EventHandler UpdateNotificationClicked;

        public TrayService() {
            _notifyIcon = new TaskbarIcon {
                ToolTipText = AppChannel.Title,
                Icon = LoadIcon()
            };

            var menu = new ContextMenu();
            // The menu is rebuilt on every opening, so its items always follow the current
            // contents of _running.
            menu.Opened += (_, _) => RebuildMenu(menu);
            _notifyIcon.ContextMenu = menu;

            _notifyIcon.TrayMouseDoubleClick += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
            // Both a double-click and a left-button release raise the same OpenRequested event.
            _notifyIcon.TrayLeftMouseUp += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
            _notifyIcon.TrayBalloonTipClicked += (_, _) => UpdateNotificationClicked?.Invoke(this, EventArgs.Empty);
        }

        public void ShowUpdateNotification(string version) {
            try {
                // A failure here is only logged, so showing an update notice never throws to the
                // caller.
                _notifyIcon.ShowBalloonTip(
                    AppChannel.Title,
                    $"Доступно обновление {version}. Нажмите, чтобы узнать подробности.",
                    Hardcodet.Wpf.TaskbarNotification.BalloonIcon.Info);
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось показать уведомление об обновлении");
            }
        }

        /// <summary>Обновляет список запущенных клиентов в меню и подсказке трея.</summary>
        public void UpdateRunning(IEnumerable<string> characterNames) {
            _running.Clear();
            // The names are copied into the field, so later changes to the caller's sequence do
            // not alter the menu. An empty sequence restores the plain title.
            foreach (var name in characterNames) _running.Add(name);

            // For example, three names give the title followed by " — запущено: 3".
            _notifyIcon.ToolTipText = _running.Count == 0
                ? AppChannel.Title
                : AppChannel.Title + " — запущено: " + _running.Count;
        }

        void RebuildMenu(ContextMenu menu) {
            // The same ContextMenu instance is reused on every opening, so its old items are
            // cleared first.
            menu.Items.Clear();

            if (_running.Count == 0) {
                menu.Items.Add(new MenuItem { Header = "Нет запущенных окон", IsEnabled = false });
            }
            else {
                foreach (var name in _running) {
                    var item = new MenuItem { Header = EscapeHeader(name) };
                    // The lambda captures this iteration's name, so each item reports its own
                    // client name.
                    item.Click += (_, _) => RunningItemActivated?.Invoke(this, name);
                    menu.Items.Add(item);
                }
            }

            menu.Items.Add(new Separator());

            var expand = new MenuItem { Header = "Развернуть" };
            expand.Click += (_, _) => OpenRequested?.Invoke(this, EventArgs.Empty);
            menu.Items.Add(expand);

            var openFolder = new MenuItem { Header = "Папка данных" };
            openFolder.Click += (_, _) => OpenDataFolder();
            menu.Items.Add(openFolder);

            var exit = new MenuItem { Header = "Выход" };
            exit.Click += (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty);
            menu.Items.Add(exit);
        }

        static void OpenDataFolder() {
            try {
                // With UseShellExecute, the shell opens the folder path, which comes from
                // AppPaths.EnsureDataFolder at click time. Errors are only logged.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo {
                    FileName = AppPaths.EnsureDataFolder(),
                    UseShellExecute = true
                });
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось открыть папку данных");
            }
        }

        /// <summary>Подчёркивания в заголовках элементов меню означают горячие клавиши — экранируем.</summary>
        static string EscapeHeader(string text) {
            // For example, "my_char" becomes "my__char" and is shown as my_char, instead of
            // turning c into an access key.
            return text.Replace("_", "__");
        }

        Icon LoadIcon() {
            try {
                var resource = Application.GetResourceStream(
                    new Uri("pack://application:,,,/Assets/opener.ico"));
                if (resource != null) {
                    using var stream = resource.Stream;
                    // Иконка читается из копии ресурса в памяти; поток хранится до освобождения сервиса.
                    _iconStream = new MemoryStream();
                    stream.CopyTo(_iconStream);
                    // The position is reset to the start after the copy, so the Icon constructor
                    // reads the image from its first byte.
                    _iconStream.Position = 0;
                    return new Icon(_iconStream);
                }
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось загрузить иконку трея");
            }

            // This fallback is used when the resource is missing or loading it throws.
            return SystemIcons.Application;
        }

        public void Dispose() {
            try {
                // An error here is logged rather than thrown, so the icon stream below is still
                // disposed.
                _notifyIcon.Dispose();
            }
            catch (Exception ex) {
                Log.Warning(ex, "Ошибка при закрытии иконки трея");
            }

            _iconStream?.Dispose();
            _iconStream = null;
        }
    }
}
