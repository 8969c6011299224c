using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;

namespace Zennorio.FLog
{
    /// <summary>
    /// The process-wide log: timestamped lines with level, caller, message and exception, appended to
    /// <see cref="LogFilePath"/>. Thread-safe, and it never throws.
    /// </summary>
    public static class FLog
    {
        private static readonly object syncLock = new object();
        private static string logDirectory = Path.GetTempPath();

        /// <summary>
        /// The folder of the log file; the program sets it at its start, until then it is the temp folder.
        /// </summary>
        public static string LogDirectory
        {
            get { lock (syncLock) return logDirectory; }
            set { lock (syncLock) logDirectory = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        public static string LogFilePath => Path.Combine(LogDirectory, "log.txt");

        public static void Debug(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
            => Write("DEBUG", message, exception, file, member, line);

        public static void Warn(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
            => Write("WARN", message, exception, file, member, line);

        public static void Error(string message, Exception exception = null, [CallerFilePath] string file = "", [CallerMemberName] string member = "", [CallerLineNumber] int line = 0)
            => Write("ERROR", message, exception, file, member, line);

        private static void Write(string level, string message, Exception exception, string file, string member, int line)
        {
            try
            {
                var text = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}:{3} ({4}) {5}{6}{7}",
                    DateTime.Now, level, Path.GetFileName(file), line, member, message,
                    exception == null ? "" : Environment.NewLine + exception, Environment.NewLine);
                lock (syncLock)
                {
                    Directory.CreateDirectory(logDirectory);
                    File.AppendAllText(Path.Combine(logDirectory, "log.txt"), text);
                }
            }
            catch
            {
                // Logging must never break its caller.
            }
        }
    }
}
