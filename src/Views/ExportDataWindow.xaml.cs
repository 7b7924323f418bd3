/*
 * Shows one checkbox per server and returns the checked ones. The Export button is enabled only
 * while at least one item is checked, and the caller reads SelectedServers after the dialog closes
 * with DialogResult true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using PWOpener.Models;
using PWOpener.ViewModels;

namespace PWOpener.Views
{
    /// <summary>
    /// Выбор серверов для экспорта файла данных.
    /// </summary>
    public partial class ExportDataWindow : Window
    {
        private readonly ObservableCollection<ExportServerItem> _items = new();

        public ExportDataWindow(IEnumerable<Server> servers)
        {
            InitializeComponent();

            // A null server list gives an empty dialog with the Export button disabled.
            foreach (var server in servers ?? Enumerable.Empty<Server>())
            {
                var item = new ExportServerItem(server);
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }
            ServersListBox.ItemsSource = _items;
            UpdateExportButton();
        }

        /// <summary>Отмеченные пользователем серверы.</summary>
        public List<Server> SelectedServers
            => _items.Where(item => item.IsSelected).Select(item => item.Server).ToList();

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ExportServerItem.IsSelected))
                UpdateExportButton();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the import dialog, every server here can be checked, so Select all sets every
            // item to true.
            foreach (var item in _items) item.IsSelected = true;
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items) item.IsSelected = false;
        }

        private void UpdateExportButton()
            => ExportButton.IsEnabled = _items.Any(item => item.IsSelected);

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // SelectedServers builds a fresh list on each read, in the order the servers were
            // passed in.
            if (!SelectedServers.Any())
            {
                MessageBox.Show(this, "Отметьте хотя бы один сервер.", "PW Opener",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            DialogResult = true;
        }
    }
}
