using System;
using System.IO;
using System.Runtime.Serialization;
using Serilog;

namespace PWOpener.Services {
    /// <summary>
    /// Скачанное обновление, которое установится при следующем запуске: небольшой файл в папке данных.
    /// </summary>
    public static class PendingUpdateStore {
        static string FilePath => Path.Combine(AppPaths.DataFolder, "pending-update.json");

        public static void Save(string stagingDirectory, string version) {
            DataStore.Write(FilePath, new PendingUpdate { StagingDirectory = stagingDirectory, Version = version });
            Log.Information("Обновление {Version} отложено до следующего запуска: {Staging}", version, stagingDirectory);
        }

        /// <summary>Отложенное обновление или null, если его нет.</summary>
        public static PendingUpdate Load() {
            try {
                return DataStore.Read<PendingUpdate>(FilePath);
            }
            catch (Exception ex) {
                Log.Warning(ex, "Не удалось прочитать {Path}", FilePath);
                return null;
            }
        }

        public static void Clear() {
            File.Delete(FilePath);
        }
    }

    /// <summary>Отложенное обновление: папка с распакованными файлами и версия.</summary>
    [DataContract]
    public sealed class PendingUpdate {
        [DataMember] public string StagingDirectory { get; set; }
        [DataMember] public string Version { get; set; }
    }
}
