/*
 * Shows an available update and installs it on request. The zip is downloaded to the temp folder,
 * unpacked on a worker thread into a unique staging folder, and checked for PWOpener.exe. The user
 * then either restarts now through UpdateApplier or leaves the staged update in PendingUpdateStore
 * for the next launch. _busy blocks closing the window and a second click while work runs, and the
 * finally block restores the buttons and deletes the zip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using PWOpener.Models;
using PWOpener.Services;
using Serilog;

namespace PWOpener.Views
{
    public partial class UpdateWindow : Window
    {
        private readonly UpdateInfo _update;
        /// <summary>
        /// True from the start of the download until the outcome is settled. The Closing handler
        /// and UpdateButton_Click both check it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Created for each attempt and disposed and cleared in the finally block.
        /// </summary>
        private CancellationTokenSource _cancellation;

        public UpdateWindow(UpdateInfo update, bool isManualCheck)
        {
            InitializeComponent();

            _update = update;
            Title = "Обновление — " + AppChannel.Title;
            VersionText.Text = "Доступна версия " + update.Version + " (у вас " + AppChannel.DisplayVersion + ").";

            WhatNewLink.ToolTip = "Нажмите, чтобы открыть список изменений";
            WhatNewLink.MouseLeftButtonUp += (_, _) => OpenNotesWindow();

            Closing += (_, e) =>
            {
                // Во время скачивания и распаковки не даём закрыть окно.
                if (_busy)
                    e.Cancel = true;
            };
        }

        private void OpenNotesWindow()
        {
            new ReleaseNotesWindow(_update) { Owner = this }.ShowDialog();
        }

        private async void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            if (_busy)
                return;

            // If the install folder cannot be written, nothing is downloaded. The user gets the
            // release page address instead: HtmlUrl when it has text, otherwise the fixed address.
            if (!UpdateService.CanWriteInstallFolder())
            {
                string url = string.IsNullOrWhiteSpace(_update.HtmlUrl) ? "https://github.com/telrano/pw-opener-releases/releases" : _update.HtmlUrl;

                System.Windows.MessageBox.Show(this,
                    "Папка программы недоступна для записи. Скачайте новую версию вручную:\n\n" + url,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            _busy = true;
            _cancellation = new CancellationTokenSource();
            UpdateButton.IsEnabled = false;
            LaterButton.IsEnabled = false;
            ProgressBar.Visibility = Visibility.Visible;
            ProgressBar.IsIndeterminate = true;
            StatusText.Text = "Скачивание обновления…";

            // The "N" format gives 32 hex digits without hyphens, so every attempt gets its own
            // folder. The zip sits beside it with the same name plus ".zip".
            string staging = Path.Combine(Path.GetTempPath(), "PWOpenerUpdate-" + Guid.NewGuid().ToString("N"));
            string zipPath = staging + ".zip";

            try
            {
                Directory.CreateDirectory(staging);

                // Progress создаётся в UI-потоке, поэтому отчёты приходят туда же.
                var progress = new Progress<double>(value =>
                {
                    // 0 — объём неизвестен: оставляем неопределённую полоску.
                    if (value <= 0)
                        return;

                    ProgressBar.IsIndeterminate = false;
                    // Reports are fractions, so 0.456 sets the bar to 45.6 and the text to 45%.
                    // Math.Min keeps the bar at 100 or below.
                    ProgressBar.Value = Math.Min(100, value * 100);
                    StatusText.Text = "Скачивание обновления… " + (int)(value * 100) + "%";
                });

                await UpdateService.DownloadAsync(_update, zipPath, progress, _cancellation.Token);

                StatusText.Text = "Распаковка обновления…";
                ProgressBar.IsIndeterminate = true;

                // Unpacking runs on the thread pool so the window stays responsive. The folder is
                // deleted and recreated first because ExtractToDirectory throws when a file it
                // would write already exists.
                await Task.Run(() =>
                {
                    if (Directory.Exists(staging))
                        Directory.Delete(staging, recursive: true);

                    Directory.CreateDirectory(staging);
                    ZipFile.ExtractToDirectory(zipPath, staging);
                });

                // An archive without the main executable is rejected before anything is staged for
                // install.
                if (!File.Exists(Path.Combine(staging, "PWOpener.exe")))
                    throw new InvalidDataException("В архиве обновления нет PWOpener.exe.");

                StatusText.Text = "Обновление готово к установке.";
                ProgressBar.IsIndeterminate = false;
                ProgressBar.Value = 100;

                if (System.Windows.MessageBox.Show(this,
                        "Обновлено. Перезапустить сейчас?", AppChannel.Title,
                        MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    // _busy is cleared first, so the Closing handler does not cancel this window's
                    // close during shutdown.
                    _busy = false;
                    UpdateApplier.StartAndExit(staging);
                    System.Windows.Application.Current.Shutdown();
                    return;
                }

                // The staging path and version are recorded for the next launch. The folder is
                // left in place because the install needs it.
                PendingUpdateStore.Save(staging, _update.Version.ToString());
                // Cleared before Close, since the Closing handler would otherwise cancel it.
                _busy = false;

                System.Windows.MessageBox.Show(this,
                    "Обновление будет установлено при следующем запуске программы.",
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                Close();
            }
            catch (OperationCanceledException)
            {
                StatusText.Text = "Скачивание отменено.";
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Ошибка обновления");
                StatusText.Text = "Не удалось обновить: " + ex.Message;

                System.Windows.MessageBox.Show(this,
                    "Не удалось обновить программу:\n\n" + ex.Message,
                    AppChannel.Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // This block also runs after Close or Shutdown. It re-enables the buttons so a
                // failed attempt can be retried, and it always tries to delete the downloaded zip,
                // ignoring any errors.
                _busy = false;
                _cancellation?.Dispose();
                _cancellation = null;

                UpdateButton.IsEnabled = true;
                LaterButton.IsEnabled = true;
                ProgressBar.IsIndeterminate = false;

                try
                {
                    if (File.Exists(zipPath))
                        File.Delete(zipPath);
                }
                catch
                {
                }
            }
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
