using System.IO;
using Serilog;

namespace PWOpener.Services {
    /// <summary>Лог программы: файлы по дням в папке логов.</summary>
    public static class AppLog {
        public static void Initialize() {
            // shared: в один файл пишут и повторный запуск, и updater.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(AppPaths.LogFolder, "pwopener-.log"),
                    rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14, shared: true)
                .CreateLogger();
        }

        /// <summary>Дописывает и закрывает лог.</summary>
        public static void Shutdown() {
            Log.CloseAndFlush();
        }
    }
}
