using System.ComponentModel;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>Сервер из резервной копии в окне импорта; сначала отмечен.</summary>
    public sealed class ImportPlanItem : INotifyPropertyChanged {
        bool _isSelected = true;

        public ImportPlanItem(Server server, bool exists) {
            Server = server;
            Exists = exists;
        }

        /// <summary>Сервер из резервной копии.</summary>
        public Server Server { get; }

        public string Name => Server.Name;

        public int CharacterCount => Server.Characters?.Count ?? 0;

        /// <summary>Сервер с таким именем уже есть: импортируется под свободным именем.</summary>
        public bool Exists { get; }

        public bool IsSelected {
            get => _isSelected;
            set {
                if (_isSelected == value) return;
                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
