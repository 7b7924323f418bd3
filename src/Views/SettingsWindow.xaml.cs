/*
 * Backs the settings dialog. The constructor copies the autostart, update and window-rename flags
 * into the checkboxes, and Save writes them back. The master-password, export and import flows go
 * through PasswordPromptWindow and MasterPasswordService, and they save settings at once rather
 * than waiting for Save. Export runs in this order: pick servers, get the password, choose a file,
 * then BackupService. Import runs: choose a file, enter the password, load, choose items, then
 * BackupImportService.Apply. Apply changes the shared _servers and _settings in place, and both
 * are then saved and announced through _dataChanged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using PWOpener.Models;
using PWOpener.Services;

namespace PWOpener.Views
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Shared with the caller and changed in place. Save, password changes and import all write
        /// through this same instance.
        /// </summary>
        private readonly Settings _settings;
        /// <summary>
        /// The caller's own list. Import adds to it in place before it is saved, so the caller sees
        /// the new servers without reloading.
        /// </summary>
        private readonly List<Server> _servers;
        private readonly DataStore _store;
        /// <summary>
        /// Optional, and may be null. It is invoked only after an import has been applied and
        /// saved.
        /// </summary>
        private readonly Action _dataChanged;

        public SettingsWindow(Settings settings, List<Server> servers, DataStore store, Action dataChanged = null)
        {
            InitializeComponent();

            _settings = settings;
            _servers = servers;
            _store = store;
            _dataChanged = dataChanged;

            Title = "Настройки — " + AppChannel.Title;
            AboutVersionText.Text = AppChannel.Title + " " + AppChannel.DisplayVersion;

            // Read from AutostartService rather than from _settings, so the box shows the current
            // system state.
            AutostartCheckBox.IsChecked = AutostartService.IsEnabled();
            CheckUpdatesCheckBox.IsChecked = _settings.CheckForUpdates;
            RenameClientWindowCheckBox.IsChecked = _settings.RenameClientWindow;

            // На тестовой сборке обновления не ищутся — не вводим в заблуждение.
            if (AppChannel.IsTestBuild)
            {
                // In a test build both update controls are disabled. CheckUpdatesButton_Click also
                // checks the flag again.
                TestBuildNote.Visibility = Visibility.Visible;
                UpdateTestNote.Visibility = Visibility.Visible;
                CheckUpdatesCheckBox.IsEnabled = false;
                CheckUpdatesButton.IsEnabled = false;
            }

            UpdateMasterPasswordState();
        }

        /// <summary>
        /// Sets the status text, its colour and the button caption from whether a password is
        /// stored. It is called after every place that sets a password, so the group always matches
        /// _settings.
        /// </summary>
        private void UpdateMasterPasswordState()
        {
            bool hasPassword = MasterPasswordService.HasPassword(_settings);
            MasterPasswordStatusText.Text = hasPassword
                ? "Мастер-пароль задан."
                : "Мастер-пароль не задан. Он понадобится для экспорта и импорта.";
            MasterPasswordStatusText.Foreground = hasPassword
                ? System.Windows.Media.Brushes.DarkGreen
                : System.Windows.Media.Brushes.DarkGoldenrod;
            ChangeMasterPasswordButton.Content = hasPassword ? "Сменить мастер-пароль" : "Задать мастер-пароль";
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Autostart is applied before the settings are written. If it fails, the method
            // returns, the dialog stays open and neither _settings nor the settings file is changed.
            try
            {
                AutostartService.SetEnabled(AutostartCheckBox.IsChecked == true);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Не удалось изменить автозапуск:\n" + ex.Message, AppChannel.Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // IsChecked is a nullable bool, so comparing with true turns an indeterminate or null
            // state into false.
            _settings.CheckForUpdates = CheckUpdatesCheckBox.IsChecked == true;
            _settings.RenameClientWindow = RenameClientWindowCheckBox.IsChecked == true;

            try
            {
                _store.SaveSettings(_settings);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Не удалось сохранить настройки:\n" + ex.Message, AppChannel.Title,
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Setting DialogResult closes the dialog, and ShowDialog returns true. This line is
            // reached only when both the autostart change and the save succeed.
            DialogResult = true;
        }

        private void ChangeMasterPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            // When a password already exists, the current one must pass Verify first. Cancelling
            // or a mismatch ends the method with nothing changed. With no password stored, the
            // flow goes straight to choosing a new one.
            if (MasterPasswordService.HasPassword(_settings))
            {
                var verifyPrompt = new PasswordPromptWindow(
                    "Мастер-пароль",
                    "Введите текущий мастер-пароль.",
                    confirmPassword: false,
                    askOld: false,
                    requireMinLength: false,
                    hint: "Если пароль забыт, старые экспорты открыть не получится.")
                {
                    Owner = this
                };

                if (verifyPrompt.ShowDialog() != true)
                    return;

                if (!MasterPasswordService.Verify(_settings, verifyPrompt.Password))
                {
                    System.Windows.MessageBox.Show(this,
                        "Текущий мастер-пароль указан неверно.",
                        AppChannel.Title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            var passwordPrompt = new PasswordPromptWindow(
                "Мастер-пароль",
                "Придумайте мастер-пароль для экспорта и импорта.",
                confirmPassword: true,
                askOld: false,
                requireMinLength: true,
                hint: "Не короче 8 символов. Запишите пароль: восстановить его невозможно.")
            {
                Owner = this
            };

            if (passwordPrompt.ShowDialog() != true)
                return;

            // The new password goes into _settings and is saved right away, independent of the
            // Save button. TrySaveSettings reports a failure but does not stop the steps that
            // follow.
            MasterPasswordService.SetPassword(_settings, passwordPrompt.Password);
            TrySaveSettings();
            UpdateMasterPasswordState();

            System.Windows.MessageBox.Show(this,
                "Мастер-пароль сохранён. Старые экспорты остаются под старым паролем.",
                AppChannel.Title,
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void ExportDataButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new ExportDataWindow(_servers)
            {
                Owner = this
            };

            if (picker.ShowDialog() != true)
                return;

            List<Server> selectedServers = picker.SelectedServers;
            // An empty selection returns silently, before any password is asked for.
            if (selectedServers.Count == 0)
                return;

            // Null means the prompt was cancelled or the password was wrong. Otherwise the string
            // is the one passed to BackupService.Save for this file.
            string masterPassword = GetMasterPasswordForExport();
            if (masterPassword == null)
                return;

            // The file is chosen only after a usable password is in hand, so cancelling earlier
            // never leaves a half-finished export.
            var dialog = new SaveFileDialog
            {
                Title = "Куда сохранить резервную копию",
                Filter = "Резервная копия PW Opener (*.pwbackup)|*.pwbackup|Все файлы (*.*)|*.*",
                FileName = BackupService.SuggestFileName(),
                AddExtension = true,
                DefaultExt = ".pwbackup",
                OverwritePrompt = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                // The wait cursor covers Create and Save. It is cleared before the message box and
                // again in the catch, because an exception skips the reset on the normal path.
                Mouse.OverrideCursor = Cursors.Wait;
                BackupData data = BackupService.Create(selectedServers, _settings);
                BackupService.Save(data, dialog.FileName, masterPassword);
                Mouse.OverrideCursor = null;

                // The counts come from the created data. For example, two servers with 3 and 5
                // characters report 2 servers and 8 characters.
                System.Windows.MessageBox.Show(this,
                    "Экспорт завершён.\n\n" +
                    "Серверов: " + data.Servers.Count + "\n" +
                    "Персонажей: " + data.Servers.Sum(s => s.Characters.Count) + "\n\n" +
                    "Файл: " + dialog.FileName,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                System.Windows.MessageBox.Show(this,
                    "Не удалось экспортировать данные:\n\n" + ex.Message,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns the password to export with, or null to abort. If no password is set, the user
        /// creates one with confirmation, and it is stored, saved and returned. Otherwise the
        /// entered text must match the stored password through Verify, and a mismatch shows a
        /// warning and returns null.
        /// </summary>
        private string GetMasterPasswordForExport()
        {
            if (!MasterPasswordService.HasPassword(_settings))
            {
                var newPassword = new PasswordPromptWindow(
                    "Мастер-пароль",
                    "Для экспорта нужно задать мастер-пароль.",
                    confirmPassword: true,
                    askOld: false,
                    requireMinLength: true,
                    hint: "Не короче 8 символов. Он понадобится для импорта на другом устройстве.")
                {
                    Owner = this
                };

                if (newPassword.ShowDialog() != true)
                    return null;

                MasterPasswordService.SetPassword(_settings, newPassword.Password);
                TrySaveSettings();
                UpdateMasterPasswordState();
                return newPassword.Password;
            }

            var prompt = new PasswordPromptWindow(
                "Мастер-пароль",
                "Введите мастер-пароль для экспорта.",
                confirmPassword: false,
                askOld: false,
                requireMinLength: false,
                hint: "Пароль нужен для шифрования архива и не сохраняется.")
            {
                Owner = this
            };

            if (prompt.ShowDialog() != true)
                return null;

            if (!MasterPasswordService.Verify(_settings, prompt.Password))
            {
                System.Windows.MessageBox.Show(this,
                    "Мастер-пароль указан неверно.",
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return null;
            }

            return prompt.Password;
        }

        /// <summary>
        /// The password asked for here belongs to the installation that made the archive. It is
        /// therefore passed straight to BackupService.Load without a local Verify call.
        /// </summary>
        private void ImportDataButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Открыть резервную копию PW Opener",
                Filter = "Резервная копия PW Opener (*.pwbackup)|*.pwbackup|Все файлы (*.*)|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) != true)
                return;

            var passwordPrompt = new PasswordPromptWindow(
                "Пароль архива",
                "Введите мастер-пароль, под которым сохраняли этот архив.",
                confirmPassword: false,
                askOld: false,
                requireMinLength: false,
                hint: "Это пароль той установки, где делали экспорт.")
            {
                Owner = this
            };

            if (passwordPrompt.ShowDialog() != true)
                return;

            BackupData data;

            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // Any exception from Load ends the import with a message, so data is used only
                // after a successful load.
                data = BackupService.Load(dialog.FileName, passwordPrompt.Password);
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                System.Windows.MessageBox.Show(this,
                    "Не удалось открыть архив:\n\n" + ex.Message,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                return;
            }

            // The import window receives the backup and the names of the servers already in the
            // list.
            var importWindow = new ImportDataWindow(
                data,
                _servers.Select(server => server.Name))
            {
                Owner = this
            };

            if (importWindow.ShowDialog() != true)
                return;

            try
            {
                // Apply changes _servers and _settings in place. Both are saved before
                // _dataChanged runs, and the result counts feed the summary message.
                ImportResult result = BackupImportService.Apply(data, importWindow.SelectedItems, _servers, _settings);
                _store.SaveServers(_servers);
                _store.SaveSettings(_settings);
                _dataChanged?.Invoke();

                System.Windows.MessageBox.Show(this,
                    "Импорт завершён.\n\n" +
                    "Серверов добавлено: " + result.ServerNames.Count + "\n" +
                    "Персонажей: " + result.CharacterCount + "\n" +
                    "Шаблонов: " + result.TemplateCount + "\n\n" +
                    "Не забудьте проверить пути к elementclient.exe.",
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // After an import into an installation without a password, the user is offered the
                // chance to set one. Cancelling is allowed and leaves the password unset.
                if (!MasterPasswordService.HasPassword(_settings))
                {
                    var importedPrompt = new PasswordPromptWindow(
                        "Мастер-пароль",
                        "Импорт выполнен. Задайте мастер-пароль для будущих экспортов.",
                        confirmPassword: true,
                        askOld: false,
                        requireMinLength: true,
                        hint: "Можно пропустить и задать позже в настройках. Без пароля экспорт недоступен.")
                    {
                        Owner = this
                    };

                    if (importedPrompt.ShowDialog() == true)
                    {
                        MasterPasswordService.SetPassword(_settings, importedPrompt.Password);
                        TrySaveSettings();
                        UpdateMasterPasswordState();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Не удалось импортировать данные:\n\n" + ex.Message,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// While the check runs the button is disabled. The finally block re-enables it, even on
        /// the early return when no update is found. A null result from CheckAsync means there is
        /// no newer version, and a non-null one opens UpdateWindow as a modal child.
        /// </summary>
        private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            if (AppChannel.IsTestBuild)
                return;

            CheckUpdatesButton.IsEnabled = false;
            UpdateStatusText.Text = "Проверяю обновления…";

            try
            {
                UpdateInfo update = await UpdateService.CheckAsync();
                if (update == null)
                {
                    UpdateStatusText.Text = "У вас последняя версия.";
                    return;
                }

                UpdateStatusText.Text = "Доступна версия " + update.Version + ".";
                new UpdateWindow(update, isManualCheck: true) { Owner = this }.ShowDialog();
            }
            catch (Exception ex)
            {
                UpdateStatusText.Text = "Не удалось проверить обновления: " + ex.Message;
            }
            finally
            {
                CheckUpdatesButton.IsEnabled = true;
            }
        }

        private void OpenDataFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(AppPaths.EnsureDataFolder());
        }

        private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFolder(AppPaths.LogFolder);
        }

        /// <summary>
        /// CreateDirectory does nothing when the folder already exists. The folder is then opened
        /// through the shell, which needs UseShellExecute. The method is static, so its error box
        /// has no owner window.
        /// </summary>
        private static void OpenFolder(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                Process.Start(new ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "Не удалось открыть папку:\n" + ex.Message,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A failure to start the browser is ignored. Marking the event handled stops any further
        /// processing of the navigation request.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
            }

            e.Handled = true;
        }

        /// <summary>
        /// Shows a save error but does not rethrow, so callers go on to refresh the password status
        /// and show their own messages.
        /// </summary>
        private void TrySaveSettings()
        {
            try
            {
                _store.SaveSettings(_settings);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this,
                    "Не удалось сохранить настройки:\n" + ex.Message,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
