/*
 * Lets the user choose which parsed bat-file characters to import and into which server. The
 * server list is built from the known servers plus a final create-new entry. Every change of
 * target is passed to all items before the Import button is re-evaluated. On confirm the dialog
 * builds a BatImportResult with the chosen target and characters and closes with DialogResult
 * true.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PWOpener.Models;
using PWOpener.Services;
using PWOpener.ViewModels;

namespace PWOpener.Views
{
    /// <summary>
    /// Диалог импорта персонажей из bat-файла: найденные персонажи показываются списком,
    /// лишние снимаются галочкой.
    /// </summary>
    public partial class BatImportWindow : Window
    {
        private readonly ObservableCollection<BatImportItem> _items = new();
        private readonly List<Server> _servers;
        private readonly Server _currentServer;
        private bool _initializing = true;

        /// <summary>Пункт списка серверов назначения; без сервера — «создать новый сервер».</summary>
        public sealed class ServerOption
        {
            public ServerOption(Server server) => Server = server;
            public Server Server { get; }
            public bool IsCreateNew => Server == null;
            public string DisplayName => Server?.Name ?? "➕ Создать новый сервер…";
        }

        public BatImportResult Result { get; private set; }

        public BatImportWindow(IEnumerable<BatImportCharacter> characters,
            List<Server> servers, Server currentServer)
        {
            InitializeComponent();
            _servers = servers;
            _currentServer = currentServer;

            foreach (var character in characters)
            {
                var item = new BatImportItem(character);
                item.PropertyChanged += Item_PropertyChanged;
                _items.Add(item);
            }
            CharactersListBox.ItemsSource = _items;

            var options = _servers.Select(server => new ServerOption(server)).ToList();
            options.Add(new ServerOption(null));
            ServerComboBox.ItemsSource = options;
            // The create-new entry, whose Server is null, is always last. Selection prefers the
            // current server, and a null current server matches the create-new entry. If nothing
            // matches, the first option is taken, which is the create-new entry when the server
            // list is empty.
            ServerComboBox.SelectedItem = options.FirstOrDefault(option => option.Server == _currentServer)
                                          ?? options.FirstOrDefault();
            HeaderText.Text = $"Найдено персонажей: {_items.Count}. " +
                              "Снимите галочки с тех, кого не нужно импортировать.";
            _initializing = false;

            ApplyServer((ServerComboBox.SelectedItem as ServerOption)?.Server);
            UpdateImportButton();
        }

        private void ServerComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Setting SelectedItem in the constructor raises this event while _initializing is
            // still true, so it is ignored here. The constructor then applies the initial server
            // once itself.
            if (_initializing) return;
            ApplyServer((ServerComboBox.SelectedItem as ServerOption)?.Server);
        }

        private void ApplyServer(Server server)
        {
            // целевой сервер определяет, какие персонажи на нём уже есть
            foreach (var item in _items)
                item.ApplyServer(server);

            // The create-new entry hands a null server to the items, so the hint is chosen from
            // the selected option rather than from the server argument.
            bool createNew = (ServerComboBox.SelectedItem as ServerOption)?.IsCreateNew ?? false;
            ServerHint.Text = createNew
                ? "Будет открыто создание нового сервера. Путь к elementclient.exe подставится из bat-файла."
                : "Персонажи, которые уже есть на этом сервере, будут пропущены.";
            UpdateImportButton();
        }

        private void Item_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only IsSelected changes are handled here. Changes that follow from ApplyServer are
            // covered by its own call to UpdateImportButton.
            if (e.PropertyName == nameof(BatImportItem.IsSelected))
                UpdateImportButton();
        }

        private void SelectAllButton_Click(object sender, RoutedEventArgs e)
        {
            // IsSelected is set to CanSelect rather than true, so items that cannot be selected
            // for this server end up unchecked.
            foreach (var item in _items)
                item.IsSelected = item.CanSelect;
        }

        private void ClearAllButton_Click(object sender, RoutedEventArgs e)
        {
            foreach (var item in _items)
                item.IsSelected = false;
        }

        private void UpdateImportButton()
            => ImportButton.IsEnabled = _items.Any(item => item.IsSelected && item.CanSelect);

        private void ImportButton_Click(object sender, RoutedEventArgs e)
        {
            // An item counts only if it is both checked and selectable, so a tick left on a
            // disabled item is ignored.
            var selected = _items.Where(item => item.IsSelected && item.CanSelect).ToList();
            if (selected.Count == 0)
            {
                MessageBox.Show(this, "Отметьте хотя бы одного персонажа.", "PW Opener",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var option = ServerComboBox.SelectedItem as ServerOption;
            // The suggested client path is the first non-blank ElementClientPath among the
            // selected characters, in list order, or an empty string if none has one.
            Result = new BatImportResult
            {
                TargetServer = option?.Server,
                CreateNewServer = option?.IsCreateNew ?? false,
                SuggestedElementClientPath =
                    selected.Select(item => item.Character.ElementClientPath)
                            .FirstOrDefault(path => !string.IsNullOrWhiteSpace(path)) ?? ""
            };
            Result.Characters.AddRange(selected.Select(item => item.Character));
            DialogResult = true;
        }
    }
}
