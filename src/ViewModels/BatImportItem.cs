/*
 * Holds one row of the import window for a character found in an import source. Rows start
 * selected. ApplyServer re-evaluates a row against the chosen target server and locks rows whose
 * nick that server already has.
 */
using System;
using System.ComponentModel;
using System.Linq;
using PWOpener.Models;

namespace PWOpener.ViewModels
{
    /// <summary>Строка в окне импорта из CARE_BATLE.</summary>
    public sealed class BatImportItem : INotifyPropertyChanged
    {
        private bool _isSelected = true;
        private bool _canSelect = true;
        private string _status = string.Empty;

        public BatImportItem(BatImportCharacter character)
        {
            Character = character;
        }

        public BatImportCharacter Character { get; }

        public string Nick => Character.Nick;

        /// <summary>Логин и источник, где найден персонаж.</summary>
        public string Details => Character.Login + " · " + Character.SourceName;

        public string SourcePath => Character.SourceFile;

        /// <summary>
        /// Setting true while CanSelect is false is forced to false, so a locked row can never
        /// become selected.
        /// </summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (!CanSelect && value)
                    value = false;

                if (_isSelected == value)
                    return;

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public bool CanSelect
        {
            get => _canSelect;
            private set
            {
                if (_canSelect == value)
                    return;

                _canSelect = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanSelect)));
            }
        }

        public string Status
        {
            get => _status;
            private set
            {
                if (_status == value)
                    return;

                _status = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status)));
            }
        }

        /// <summary>
        /// Looks the nick up with Server.FindCharacter, which ignores case, so "Abc" and "abc" count
        /// as the same. A null server marks nothing as existing. CanSelect is set before IsSelected,
        /// so a row unlocked here can take true instead of being forced false. Each call also resets
        /// any selection the user made by hand.
        /// </summary>
        public void ApplyServer(Server server)
        {
            bool exists = server?.FindCharacter(Character.Nick) != null;

            Status = exists ? "персонаж существует" : string.Empty;
            CanSelect = !exists;
            IsSelected = !exists;
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
