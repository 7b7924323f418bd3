/*
 * Keeps one running instance per data folder and channel. A named mutex decides which process owns
 * the instance, and a named pipe carries a wake-up line from later launches to the owner. Both
 * names share a hashed suffix, so the constructor and the static SignalExisting address the same
 * pipe. The owner calls TryAcquire and then StartListening, whose background loop hands each SHOW
 * line to the UI dispatcher. A launch that loses TryAcquire calls SignalExisting instead. Dispose
 * sets the stop flag and sends a STOP line, so a listener blocked waiting for a client wakes up
 * and sees the flag.
 */
using System;
using System.IO;
using Serilog;

namespace PWOpener.Services;

/// <summary>
/// Один экземпляр программы на пару «папка данных + канал».
/// Первый процесс владеет мьютексом и слушает именованный канал; повторный запуск
/// передаёт ему сигнал «покажи себя» и завершается. Разные папки и каналы дают разные имена,
/// поэтому независимые установки живут параллельно.
/// </summary>
public sealed class SingleInstanceService : IDisposable {
    readonly string _mutexName;
    readonly string _pipeName;
    System.Threading.Mutex _mutex;
    System.Threading.Thread _listener;
    /// <summary>
    /// Dispose writes this on the caller's thread and the listener thread reads it, so it is
    /// volatile to make the loop see the change.
    /// </summary>
    volatile bool _stopping;

    public SingleInstanceService() {
        var suffix = MakeSuffix(AppPaths.DataFolder, AppChannel.ChannelName);
        // The Local\ prefix places the mutex in the current session's namespace. The pipe name
        // carries the same suffix without that prefix.
        _mutexName = @"Local\PWOpener-" + suffix;
        _pipeName = "PWOpener-" + suffix;
    }

    public bool TryAcquire() {
        // Passing true for initial ownership makes the creator hold the mutex at once. If
        // createdNew is false another process made it first, so the handle is dropped and the
        // caller is expected to signal instead.
        _mutex = new System.Threading.Mutex(true, _mutexName, out var createdNew);
        if (createdNew) {
            Log.Debug("Single instance mutex acquired: {Mutex}", _mutexName);
            return true;
        }

        _mutex.Dispose();
        _mutex = null;
        return false;
    }

    /// <summary>Будит уже запущенный экземпляр. False — канал недоступен.</summary>
    public static bool SignalExisting(int timeoutMilliseconds = 3000) {
        try {
            var suffix = MakeSuffix(AppPaths.DataFolder, AppChannel.ChannelName);
            // This is a static method with no instance, so it rebuilds the pipe name from the same
            // suffix the constructor uses.
            using var client = new System.IO.Pipes.NamedPipeClientStream(
                ".", "PWOpener-" + suffix, System.IO.Pipes.PipeDirection.Out);
            // Connect throws when no listener appears within the timeout, and the catch below
            // turns that into false.
            client.Connect(timeoutMilliseconds);
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false)) { AutoFlush = false };
            writer.WriteLine("SHOW");
            // AutoFlush is off, so this explicit Flush pushes the line out before the writer and
            // the pipe are disposed.
            writer.Flush();
            return true;
        }
        catch (Exception ex) {
            Log.Warning(ex, "Не удалось передать сигнал уже запущенному экземпляру");
            return false;
        }
    }

    /// <summary>Запускает фоновый поток, который ждёт сигналы от повторных запусков.</summary>
    public void StartListening(System.Windows.Threading.Dispatcher dispatcher, Action onActivate) {
        _listener = new System.Threading.Thread(() => ListenLoop(dispatcher, onActivate)) {
            IsBackground = true,
            Name = "PWOpenerSingleInstance"
        };
        _listener.Start();
    }

    void ListenLoop(System.Windows.Threading.Dispatcher dispatcher, Action onActivate) {
        while (!_stopping) {
            try {
                // A new server with a single allowed instance is created for each connection. The
                // using scope closes it after one line is read.
                using var server = new System.IO.Pipes.NamedPipeServerStream(
                    _pipeName, System.IO.Pipes.PipeDirection.In, 1,
                    System.IO.Pipes.PipeTransmissionMode.Byte,
                    System.IO.Pipes.PipeOptions.None);
                // This call blocks with no timeout until a client connects. Dispose releases it by
                // connecting and sending STOP.
                server.WaitForConnection();
                using var reader = new StreamReader(server, new System.Text.UTF8Encoding(false));
                var message = reader.ReadLine();
                if (string.Equals(message, "SHOW", StringComparison.Ordinal)) {
                    // BeginInvoke queues the callback on the UI thread without waiting, so the
                    // loop returns to listening at once. Any other line, such as STOP, is ignored.
                    dispatcher.BeginInvoke(onActivate);
                }
            }
            catch (Exception ex) {
                // An error during shutdown ends the loop. Other errors are logged and retried
                // after a 100 ms pause, so a repeating failure does not spin the CPU.
                if (_stopping) break;
                Log.Debug(ex, "Ошибка pipe-сервера single instance");
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    static string MakeSuffix(string dataFolder, string channel) {
        using var sha = System.Security.Cryptography.SHA256.Create();
        // The folder path is lowercased so that paths differing only in case share one instance,
        // and a null folder becomes empty. The channel keeps its case.
        var bytes = System.Text.Encoding.UTF8.GetBytes((dataFolder ?? "").ToLowerInvariant() + "|" + channel);
        var hash = sha.ComputeHash(bytes);
        var sb = new System.Text.StringBuilder(16);
        // Only the first 8 hash bytes are used, which gives a 16-character lowercase hex suffix.
        for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
        return sb.ToString();
    }

    public void Dispose() {
        _stopping = true;
        try {
            using var client = new System.IO.Pipes.NamedPipeClientStream(
                ".", _pipeName, System.IO.Pipes.PipeDirection.Out);
            // The connection attempt is limited to 200 ms. If no listener is running, the
            // exception is swallowed and disposal goes on.
            client.Connect(200);
            using var writer = new StreamWriter(client, new System.Text.UTF8Encoding(false)) { AutoFlush = false };
            writer.WriteLine("STOP");
            writer.Flush();
        }
        catch { }

        try {
            // Errors from releasing are ignored so that the handle is still disposed below.
            _mutex?.ReleaseMutex();
        }
        catch { }
        _mutex?.Dispose();
        _mutex = null;
    }
}
