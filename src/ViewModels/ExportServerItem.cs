/*
 * Holds one row of the export picker for a server. Every row starts selected.
 */
using System.ComponentModel;
using PWOpener.Models;

namespace PWOpener.ViewModels
{
    /// <summary>Элемент списка «Что экспортировать».</summary>
    public sealed class ExportServerItem : INotifyPropertyChanged
    {
        private bool _isSelected = true;

        public ExportServerItem(Server server)
        {
            Server = server;
        }

        public Server Server { get; }

        public string Name => Server.Name;

        /// <summary>
        /// A server whose Characters list is null counts as 0, so Summary reads "0 персонаж(ей)".
        /// </summary>
        public int CharacterCount => Server.Characters?.Count ?? 0;

        public string Summary => CharacterCount + " персонаж(ей)";

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                    return;

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
