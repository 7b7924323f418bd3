/*
 * Loads and saves the server list and the settings as indented UTF-8 JSON with
 * DataContractJsonSerializer. The file paths are fixed at construction. A missing file reads as
 * null and becomes an empty list or default settings.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using PWOpener.Models;

namespace PWOpener.Services {
    /// <summary>
    /// Хранит серверы с персонажами и настройки в двух JSON-файлах папки данных.
    /// </summary>
    public sealed class DataStore {
        readonly string _charactersFile;
        readonly string _settingsFile;

        /// <param name="folder">Папка файлов; null — папка данных программы.</param>
        public DataStore(string folder) {
            // With a folder given, the same file names as in the data folder are used inside it;
            // AppPaths is read only here, so a data folder override must be set before the store
            // is created.
            _charactersFile = folder == null ? AppPaths.CharactersFile : Path.Combine(folder, Path.GetFileName(AppPaths.CharactersFile));
            _settingsFile = folder == null ? AppPaths.SettingsFile : Path.Combine(folder, Path.GetFileName(AppPaths.SettingsFile));
        }

        /// <summary>Серверы; без файла — пустой список.</summary>
        public List<Server> LoadServers() => Read<List<Server>>(_charactersFile) ?? new List<Server>();

        /// <summary>Настройки; без файла — настройки новой установки.</summary>
        public Settings LoadSettings() => Read<Settings>(_settingsFile) ?? new Settings();

        public void SaveServers(List<Server> servers) => Write(_charactersFile, servers);

        public void SaveSettings(Settings settings) => Write(_settingsFile, settings);

        internal static T Read<T>(string path) where T : class {
            if (!File.Exists(path)) return null;
            using var stream = File.OpenRead(path);
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        internal static void Write<T>(string path, T value) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var buffer = new MemoryStream();
            // The writer does not own the buffer and indents its output; disposing it flushes the
            // JSON into the buffer before the bytes are taken.
            using (var writer = JsonReaderWriterFactory.CreateJsonWriter(buffer, Encoding.UTF8, false, true)) {
                new DataContractJsonSerializer(typeof(T)).WriteObject(writer, value);
            }
            // The JSON is built fully in memory first, so a serialization error leaves the old
            // file untouched.
            File.WriteAllBytes(path, buffer.ToArray());
        }
    }
}
