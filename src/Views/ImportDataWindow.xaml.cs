/*
 * Shows the servers of a backup as a checkable list and returns the ticked ones to the caller. The
 * constructor gets the plan items from BackupImportService.BuildPlan and subscribes to each item's
 * PropertyChanged. It then binds the items to the list box. Every IsSelected change re-evaluates
 * whether Import is enabled. A confirmed Import sets DialogResult to true, which closes the
 * dialog, and the caller then reads SelectedItems.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PWOpener.Models;
using PWOpener.Services;

namespace PWOpener.Views
{
    /// <summary>
    /// Окно выбора серверов для импорта из бэкапа. Пользователь отмечает серверы,
    /// данные которых нужно добавить.
    /// </summary>
    public partial class ImportDataWindow : Window
    {
        private readonly ObservableCollection<ImportPlanItem> _items = new ObservableCollection<ImportPlanItem>();

        public ImportDataWindow(BackupData backup, IEnumerable<string> existingServerNames)
        {
            InitializeComponent();

            foreach (var item in BackupImportService.BuildPlan(backup, existingServerNames))
            {
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }

            ServersListBox.ItemsSource = _items;
            // Run once after filling so the button matches the initial ticks; an empty plan leaves
            // Import disabled.
            UpdateImportButton();
        }

        /// <summary>
        /// Recomputed on every read, so it reflects the ticks at the moment the caller asks.
        /// </summary>
        public List<ImportPlanItem> SelectedItems =>
            _items.Where(item => item.IsSelected).ToList();

        private void Item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ImportPlanItem.IsSelected))
                UpdateImportButton();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items)
                item.IsSelected = true;
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        private void UpdateImportButton()
        {
            ImportButton.IsEnabled = _items.Any(item => item.IsSelected);
        }

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // Repeats the button's own rule in case the click arrives while nothing is ticked.
            if (!SelectedItems.Any())
            {
                MessageBox.Show(
                    this,
                    "Отметьте хотя бы один сервер.",
                    "PW Opener",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            DialogResult = true;
        }
    }
}
