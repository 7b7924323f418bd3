/*
 * Starts the launcher. It reads command-line switches, sets the data folder, and starts logging
 * and the global error handlers. It then either applies an update and exits, hands off to a
 * pending update, or takes the single-instance lock and shows the main window. A second copy that
 * fails to get the lock signals the running one, which restores its window through the listener
 * registered at the end of OnStartup. OnExit removes the handlers, releases the lock and closes
 * the log, in that order.
 */
using PWOpener.Services;
using PWOpener.Views;
using Serilog;
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace PWOpener
{
    /// <summary>
    /// Запуск приложения; при двойном запуске показывается окно уже работающей копии.
    /// Ключи командной строки:
    ///   --minimized — запуск свёрнутым в системный трей
    ///   --apply-update — применение обновления, после чего приложение выходит
    ///   --data-dir ПАПКА — рабочая папка данных
    /// </summary>
    public partial class App : System.Windows.Application
    {
        private SingleInstanceService _singleInstance;

        /// <summary>
        /// Аргументы командной строки, с которыми запущено приложение.
        /// </summary>
        public static string[] StartupArguments { get; private set; } = System.Array.Empty<string>();

        /// <summary>
        /// The handler is attached in the static constructor so it is in place before OnStartup or
        /// any other App code runs and asks for an assembly.
        /// </summary>
        static App()
        {
            // Недостающие сборки ищутся в папке libs\ рядом с программой, затем в её корне.
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssemblyFromLibs;
        }

        /// <summary>
        /// Returns null when neither libs\name.dll nor name.dll exists under the install folder, or
        /// when loading throws, so the runtime reports the missing assembly as usual. A full name
        /// such as "Serilog, Culture=neutral, ..." is reduced to the simple name Serilog and looked
        /// up as libs\Serilog.dll, then Serilog.dll.
        /// </summary>
        private static Assembly ResolveAssemblyFromLibs(object sender, ResolveEventArgs args)
        {
            try
            {
                string name = new AssemblyName(args.Name).Name;
                if (string.IsNullOrEmpty(name)) return null;
                string fromLibs = System.IO.Path.Combine(AppPaths.InstallFolder, "libs", name + ".dll");
                if (System.IO.File.Exists(fromLibs))
                    return Assembly.LoadFrom(fromLibs);
                string fromRoot = System.IO.Path.Combine(AppPaths.InstallFolder, name + ".dll");
                if (System.IO.File.Exists(fromRoot))
                    return Assembly.LoadFrom(fromRoot);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// true, если приложение запущено свёрнутым в системный трей ключом --minimized.
        /// </summary>
        public static bool StartMinimized { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // --data-dir обязан выполниться до первого обращения к AppPaths, иначе рабочая
            // папка уже будет указывать на стандартное расположение.
            StartupArguments = e.Args;
            string dataDir = FindArgument(e.Args, "--data-dir");
            if (!string.IsNullOrWhiteSpace(dataDir))
                AppPaths.UseDataFolder(dataDir);

            // Logging and the crash handlers start only after the data folder is settled, so a
            // failure before this point is not written to the log.
            AppLog.Initialize();
            Log.Information("{Title} {Version} запускается (Windows {Windows}, .NET {Runtime}, данные: {DataFolder})",
                AppChannel.Title, AppChannel.DisplayVersion, System.Environment.OSVersion.VersionString,
                System.Environment.Version, AppPaths.DataFolder);
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // При запуске свёрнутым окно показывается только после проверки на уже запущенную копию ниже
            StartMinimized = HasFlag(e.Args, "--minimized");

            // Применение обновления — отдельный режим без окна.
            if (HasFlag(e.Args, "--apply-update"))
            {
                // Update mode runs before the single-instance check, so it never takes the lock.
                // The process always exits with code 0, whatever TryApplyFromArguments returns.
                UpdateApplier.TryApplyFromArguments(e.Args);
                Shutdown(0);
                return;
            }

            // Подхватить подготовленное обновление; в тестовой сборке оно не применяется.
            if (!AppChannel.IsTestBuild && UpdateApplier.TryStartPending())
            {
                Shutdown(0);
                return;
            }

            // Путь к exe в автозапуске мог устареть — обновляется, если автозапуск включён
            try { AutostartService.RefreshPathIfEnabled(); }
            catch (System.Exception exception) { Log.Warning(exception, "Не удалось обновить автозапуск"); }

            // The lock is taken only after both update paths, so a copy that exits for an update
            // neither holds the lock nor signals the running instance.
            _singleInstance = new SingleInstanceService();
            if (!_singleInstance.TryAcquire())
            {
                // Копия может работать свёрнутой в системный трей — сигнал просит её показать окно
                if (!SingleInstanceService.SignalExisting(3000))
                {
                    MessageBox.Show(
                        "PW Opener уже запущен.\n\nЕсли окно не видно, проверьте значок в системном трее.",
                        AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The field is cleared after disposal so that OnExit, which Shutdown leads to,
                // does not dispose it a second time.
                _singleInstance.Dispose();
                _singleInstance = null;
                Shutdown(0);
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            if (StartMinimized)
            {
                // Окно не должно мелькать на панели задач при запуске свёрнутым
                window.ShowInTaskbar = false;
                // Show followed at once by Hide takes the window through its first show and leaves
                // it hidden. ShowInTaskbar is turned back on afterwards so a later RestoreFromTray
                // gives a normal taskbar button.
                window.Show();
                window.Hide();
                window.ShowInTaskbar = true;
            }
            else
            {
                window.Show();
            }

            // При попытке второго запуска эта копия показывает уже открытое окно
            _singleInstance.StartListening(Dispatcher, window.RestoreFromTray);
        }

        /// <summary>
        /// Handlers are removed before the log is shut down, so a late exception is not passed to a
        /// logger that is already closed.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            DispatcherUnhandledException -= OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException -= OnDomainUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException -= OnUnobservedTaskException;
            _singleInstance?.Dispose();
            _singleInstance = null;
            Log.Information("{Title} завершается (код {ExitCode})", AppChannel.Title, e.ApplicationExitCode);
            AppLog.Shutdown();
            base.OnExit(e);
        }

        /// <summary>
        /// Marking the exception handled keeps the application running after the message box
        /// instead of ending the process.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Необработанная ошибка интерфейса");
            ShowFatalMessage(e.Exception);
            e.Handled = true;
        }

        private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // The log is closed right here because the process normally ends after this event and
            // OnExit is not reached.
            Log.Fatal(e.ExceptionObject as System.Exception, "Необработанная ошибка приложения");
            AppLog.Shutdown();
        }

        private void OnUnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Ошибка фоновой задачи");
            // SetObserved marks the faulted task as handled once it is logged, so the runtime does
            // not escalate it as unobserved.
            e.SetObserved();
        }

        /// <summary>Проверяет наличие ключа в командной строке без учёта регистра.</summary>
        public static bool HasFlag(string[] args, string flag)
            => args.Any(a => string.Equals(a, flag, System.StringComparison.OrdinalIgnoreCase));

        /// <summary>Значение ключа: --ключ значение или --ключ=значение.</summary>
        public static string FindArgument(string[] args, string name)
        {
            // Scans left to right and returns the first match. "--data-dir D:\PW" and
            // "--data-dir=D:\PW" both give D:\PW. A bare --data-dir as the last argument has no
            // value and does not match the name= form, so it yields null, as an absent key does.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                if (string.Equals(arg, name, System.StringComparison.OrdinalIgnoreCase)
                    && i + 1 < args.Length)
                    return args[i + 1];
                if (arg.StartsWith(name + "=", System.StringComparison.OrdinalIgnoreCase))
                    return arg.Substring(name.Length + 1);
            }
            return null;
        }

        /// <summary>
        /// Shows only the exception message and the log folder. The caller logs the full exception
        /// before calling this.
        /// </summary>
        private static void ShowFatalMessage(System.Exception exception)
        {
            MessageBox.Show(
                "Произошла непредвиденная ошибка:\n\n" + exception.Message
                + "\n\nПодробности записаны в лог:\n" + AppPaths.LogFolder,
                AppChannel.Title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
