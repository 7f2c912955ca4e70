using System;
using System.IO;
using System.Linq;

namespace SyveRen.Utilities
{
    /// <summary>
    /// Simple file-based logger for debugging and troubleshooting.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Each level name is uppercased and padded to 7 characters, the length of WARNING, so
        /// messages line up.
        /// </summary>
        public enum LogLevel { Debug, Info, Warning, Error }

        /// <summary>
        /// Kept in the app cache directory, which the operating system may clear.
        /// </summary>
        private static readonly string LogFilePath = Path.Combine(
            Microsoft.Maui.Storage.FileSystem.CacheDirectory,
            "app_log.txt"
        );

        /// <summary>
        /// Shared by every read, write, rotation and delete, so within this process they never
        /// interleave.
        /// </summary>
        private static readonly object _lock = new();
        private static readonly int MaxLogSizeBytes = 1024 * 1024; // 1MB

        /// <summary>
        /// Gets logs in reverse order (newest first).
        /// </summary>
        public static string GetLogsReversed()
        {
            try
            {
                lock (_lock)
                {
                    // Returns "" when no log file exists, whereas GetLogs returns a message.
                    if (File.Exists(LogFilePath))
                    {
                        var lines = File.ReadAllLines(LogFilePath);
                        Array.Reverse(lines);
                        return string.Join(Environment.NewLine, lines);
                    }
                }
            }
            catch (Exception ex)
            {
                return $"ERROR: {ex.Message}";
            }
            return "";
        }

        /// <summary>
        /// Logs a message with the specified level.
        /// </summary>
        public static void Log(string message, LogLevel level = LogLevel.Debug)
        {
            try
            {
                // Read on every call, so toggling the preference takes effect at once. While it is
                // off, nothing is written and no file is created.
                bool isLoggingEnabled = Microsoft.Maui.Storage.Preferences.Get("EnableLogging", false);
                
                if (isLoggingEnabled)
                {
                    string timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    string logEntry = $"[{timestamp}] [{level.ToString().ToUpper().PadRight(7)}] {message}";

                    lock (_lock)
                    {
                        // Rotate log if too large
                        if (File.Exists(LogFilePath) && new FileInfo(LogFilePath).Length > MaxLogSizeBytes)
                        {
                            RotateLog();
                        }

                        File.AppendAllText(LogFilePath, logEntry + Environment.NewLine);
                    }
                }
            }
            catch
            {
                // Silently fail to avoid crashing app due to logging
            }
        }

        /// <summary>
        /// Logs a debug message.
        /// </summary>
        public static void Debug(string message) => Log(message, LogLevel.Debug);

        /// <summary>
        /// Logs an info message.
        /// </summary>
        public static void Info(string message) => Log(message, LogLevel.Info);

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        public static void Warning(string message) => Log(message, LogLevel.Warning);

        /// <summary>
        /// Logs an error message.
        /// </summary>
        public static void Error(string message) => Log(message, LogLevel.Error);

        /// <summary>
        /// Logs an error message with its exception.
        /// </summary>
        public static void Error(string message, Exception ex) => Log($"{message}: {ex.Message}", LogLevel.Error);

        /// <summary>
        /// Gets the contents of the log file.
        /// </summary>
        public static string GetLogs()
        {
            try
            {
                lock (_lock)
                {
                    if (File.Exists(LogFilePath))
                    {
                        return File.ReadAllText(LogFilePath);
                    }
                }
            }
            catch (Exception ex)
            {
                return $"Error reading logs: {ex.Message}";
            }
            return "No logs available.";
        }

        /// <summary>
        /// Clears the log file.
        /// </summary>
        public static void ClearLogs()
        {
            try
            {
                lock (_lock)
                {
                    if (File.Exists(LogFilePath))
                    {
                        File.Delete(LogFilePath);
                    }
                }
                // Logged after the lock is released, and only if logging is enabled; in that case
                // the new file starts with this entry.
                Log("Logs cleared", LogLevel.Info);
            }
            catch
            {
                // Silently fail
            }
        }

        /// <summary>
        /// Rotates log file to prevent it from growing too large.
        /// Keeps the last half of the log.
        /// </summary>
        private static void RotateLog()
        {
            try
            {
                // Runs inside the caller's lock, so it takes no lock itself.
                var lines = File.ReadAllLines(LogFilePath);
                var halfPoint = lines.Length / 2;
                var newLines = lines.Skip(lines.Length - halfPoint);
                File.WriteAllLines(LogFilePath, newLines);
            }
            catch
            {
                // If rotation fails, just continue
            }
        }
    }
}
