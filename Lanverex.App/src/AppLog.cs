using Microsoft.Extensions.Logging;

namespace Lanverex.App;

/// <summary>
/// Registro de la app de escritorio: un archivo de texto por usuario, una línea por evento
/// (fecha, nivel, área, mensaje). Lo escriben la ventana, las preferencias y, con
/// <see cref="Provider"/>, los servicios que registran por ILogger.
/// </summary>
internal static class AppLog
{
    private static readonly object Gate = new();

    public static string FilePath { get; } = Path.Combine(FileSystem.AppDataDirectory, "logs", "lanverex-caja.log");

    /// <summary>Crea la carpeta del registro y anota las excepciones que nadie atrapó.</summary>
    public static void Install()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("ERROR", "Proceso", e.ExceptionObject?.ToString() ?? "");
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Write("ERROR", "Tarea", e.Exception.ToString());
            e.SetObserved();
        };
        Write("INFO", "Inicio", $"{AppInfo.Current.Name} {AppInfo.Current.VersionString} en {DeviceInfo.Current.Name}.");
    }

    public static void Write(string level, string area, string message)
    {
        // Writing the log must never take the app down with it.
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} [{area}] {message}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Lleva al mismo archivo lo que los servicios escriben por ILogger (desde Information).</summary>
    public sealed class Provider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new Logger(categoryName);

        public void Dispose()
        {
        }

        private sealed class Logger(string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Information && logLevel != LogLevel.None;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
                Func<TState, Exception?, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;
                var level = logLevel switch
                {
                    LogLevel.Information => "INFO",
                    LogLevel.Warning => "WARN",
                    _ => "ERROR",
                };
                Write(level, category, exception is null ? formatter(state, exception) : formatter(state, exception) + " " + exception);
            }
        }
    }
}
