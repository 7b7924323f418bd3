using System;
using System.IO;

namespace PWOpener.Services {
    /// <summary>
    /// Папки и файлы программы. Данные по умолчанию лежат в %LOCALAPPDATA%\PWOpener, вне папки
    /// программы: её целиком копирует updater, пока открыт лог.
    /// </summary>
    public static class AppPaths {
        static string _dataFolderOverride;

        /// <summary>Папка, где лежит PWOpener.exe.</summary>
        public static string InstallFolder { get; } =
            AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        public static string DataFolder => _dataFolderOverride ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PWOpener");

        public static string LogFolder => Path.Combine(DataFolder, "logs");

        /// <summary>Серверы с персонажами.</summary>
        public static string CharactersFile => Path.Combine(DataFolder, "characters.json");

        /// <summary>Настройки и шаблоны запуска.</summary>
        public static string SettingsFile => Path.Combine(DataFolder, "settings.json");

        /// <summary>true, если папка данных задана ключом --data-dir.</summary>
        public static bool HasDataFolderOverride => _dataFolderOverride != null;

        public static void UseDataFolder(string directory) {
            _dataFolderOverride = Path.GetFullPath(directory);
        }

        /// <summary>Создаёт папку данных, если её нет, и возвращает её путь.</summary>
        public static string EnsureDataFolder() {
            Directory.CreateDirectory(DataFolder);
            return DataFolder;
        }
    }
}
