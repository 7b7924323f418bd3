/*
 * Edits one launch template for one server. Each named character of the server becomes a checkable
 * entry keyed by TemplateKeys.Make of the server and character names. A template's Items are
 * matched against those keys case-insensitively to restore the ticks. The combo box offers global
 * templates and those belonging to this server, and picking one reloads the name and ticks and
 * makes it the template being edited. Saving requires a non-empty name that no other template on
 * the same server uses. It then puts a new LaunchList in Result, with the edited template, or null
 * for a new one, in Target.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PWOpener.Models;
using PWOpener.Services;

namespace PWOpener.Views
{
    public partial class ListEditWindow : Window
    {
        private readonly Server _server;
        private readonly IReadOnlyList<LaunchList> _allLists;
        private readonly List<ItemWrapper> _items = new List<ItemWrapper>();
        /// <summary>
        /// The template whose name and ticks are loaded, or null for a new one; it decides the
        /// server id and which list is excluded from the duplicate check on save.
        /// </summary>
        private LaunchList _editing;

        /// <summary>existing == null — новый шаблон; иначе редактируется этот шаблон</summary>
        public ListEditWindow(Server server, IReadOnlyList<LaunchList> allLists, LaunchList existing = null)
        {
            InitializeComponent();

            _server = server;
            _allLists = allLists;

            Title = existing == null
                ? "Новый шаблон — " + server.Name
                : "Шаблон — " + server.Name;
            ItemsHeader.Text = "Персонажи сервера " + server.Name + ":";

            BuildItems();

            var lists = allLists
                .Where(l => l.IsGlobal || l.BelongsTo(server))
                .OrderBy(l => l.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            ExistingListsComboBox.ItemsSource = lists;
            ExistingListsComboBox.DisplayMemberPath = "Name";
            ExistingListsComboBox.Visibility =
                lists.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

            // Loaded before SelectedItem is set; setting it afterwards raises SelectionChanged,
            // which only reloads the same list, while null leaves the handler doing nothing.
            LoadList(existing);

            ExistingListsComboBox.SelectedItem = existing;
        }

        public LaunchList Result { get; private set; }

        public LaunchList Target { get; private set; }

        private void BuildItems()
        {
            // Characters with a blank name are skipped, so they can never be part of a template.
            foreach (var character in _server.Characters.Where(c => !string.IsNullOrWhiteSpace(c.Name)))
            {
                _items.Add(new ItemWrapper
                {
                    Key = TemplateKeys.Make(_server.Name, character.Name),
                    Display = character.Name
                });
            }

            AvailableListBox.ItemsSource = _items;
        }

        private void LoadList(LaunchList list)
        {
            _editing = list;
            NameTextBox.Text = list?.Name ?? string.Empty;

            // Stored keys with no matching character here are not shown and are dropped on save,
            // because Result is built from _items alone.
            var items = list == null
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(list.Items, StringComparer.OrdinalIgnoreCase);
            foreach (var item in _items)
                item.IsSelected = items.Contains(item.Key);
        }

        private void ExistingListsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ExistingListsComboBox.SelectedItem is LaunchList list)
                LoadList(list);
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

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var name = NameTextBox.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show(this, "Введите название шаблона.", "PW Opener", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A loaded template keeps its own ServerId instead of taking this server's Id.
            var targetServerId = _editing != null ? _editing.ServerId : _server.Id;
            // The edited template is excluded by reference, so saving it under its own name is not
            // a duplicate; names compare ignoring case, so "Main" and "main" on one server clash,
            // while server ids must match exactly.
            var duplicate = _allLists.Any(list =>
                !ReferenceEquals(list, _editing) &&
                string.Equals(list.Name, name, StringComparison.CurrentCultureIgnoreCase) &&
                string.Equals(list.ServerId, targetServerId, StringComparison.Ordinal));
            if (duplicate)
            {
                MessageBox.Show(this, "Шаблон с таким названием уже существует на этом сервере.",
                    "PW Opener", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A fresh object is always returned; applying it to Target or adding it is left to the
            // caller.
            Result = new LaunchList
            {
                Name = name,
                ServerId = targetServerId,
                Items = _items.Where(i => i.IsSelected).Select(i => i.Key).ToList()
            };
            Target = _editing;
            DialogResult = true;
        }

        private sealed class ItemWrapper : INotifyPropertyChanged
        {
            private bool _isSelected;

            public string Key { get; set; } = "";
            public string Display { get; set; } = "";

            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Notifies only on a real change, so Select All over already ticked items
                    // raises nothing.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }
    }
}
