/*
 * Wraps a stored Character with runtime-only state: selection, the running flag, and the attached
 * process and window handle. Each property raises PropertyChanged through SetField only when its
 * value really changes.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using PWOpener.Models;

namespace PWOpener.ViewModels
{
    /// <summary>Обёртка над персонажем с runtime-состоянием: запущен ли он, к какому процессу привязан.</summary>
    public sealed class CharacterItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private bool _isRunning;
        private Process _process;
        private nint _windowHandle;

        public CharacterItem(Character character)
        {
            Character = character;
        }

        public Character Character { get; }

        public string Name => Character.Name;

        public string Description => Character.Description;

        public bool IsSelected
        {
            get => _isSelected;
            set => SetField(ref _isSelected, value);
        }

        /// <summary>Флаг «в игре».</summary>
        public bool IsRunning
        {
            get => _isRunning;
            set => SetField(ref _isRunning, value);
        }

        public Process Process
        {
            get => _process;
            set => SetField(ref _process, value);
        }

        public nint WindowHandle
        {
            get => _windowHandle;
            set => SetField(ref _windowHandle, value);
        }

        /// <summary>
        /// Evaluated on every read and never raised through PropertyChanged. Any exception from
        /// HasExited, such as for a process that can no longer be queried, counts as not alive.
        /// </summary>
        public bool IsProcessAlive
        {
            get
            {
                try
                {
                    return _process != null && !_process.HasExited;
                }
                catch
                {
                    return false;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Compares with object.Equals, so writing the same bool or handle value raises nothing.
        /// CallerMemberName supplies the property name.
        /// </summary>
        private void SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return;

            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
