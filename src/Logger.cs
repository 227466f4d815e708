/*
 * Appends timestamped, leveled lines to one text file per local day. A single lock serialises the
 * writes so that concurrent callers do not interleave. The directory is chosen once, in the static
 * constructor, by testing whether a file can be written there; if no candidate works, writing and
 * cleanup return without doing anything. Each write first rotates the day's file aside once it
 * reaches the size limit. ClearLogs removes old text files from the same directory, and both
 * writing and cleanup swallow their own errors.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace NotaryRecorder
{
    /// <summary>
    /// سیستم لاگگیری قابل اطمینان
    /// هیچ استثنایی به خارج از کلاس پرتاب نمی‌کند
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// Empty when neither candidate directory was writable; WriteLog and ClearLogs check this
        /// first.
        /// </summary>
        private static readonly string LogDirectory;
        private static readonly object LockObject = new object();
        /// <summary>
        /// This is 104,857,600 bytes. The size is checked before each append, so a file can pass
        /// the limit by the last entry written.
        /// </summary>
        private const long MaxLogFileSize = 100 * 1024 * 1024; // 100MB

        static Logger()
        {
            var primaryLogDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NotaryRecorder", "Logs");
            var fallbackLogDir = Path.Combine(Path.GetTempPath(), "NotaryRecorder_Logs");

            if (TryInitializeDirectory(primaryLogDir))
            {
                LogDirectory = primaryLogDir;
                return;
            }

            if (TryInitializeDirectory(fallbackLogDir))
            {
                LogDirectory = fallbackLogDir;
                return;
            }

            LogDirectory = string.Empty;
        }

        private static bool TryInitializeDirectory(string path)
        {
            try
            {
                Directory.CreateDirectory(path);
                // The unique name keeps the probe from clashing with an existing file. Writing and
                // then deleting it proves the directory is writable, not just present.
                var testFile = Path.Combine(path, $"test_{Guid.NewGuid():N}.tmp");
                File.WriteAllText(testFile, "test", Encoding.UTF8);
                File.Delete(testFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string GetLogFilePath()
        {
            if (string.IsNullOrEmpty(LogDirectory))
                return string.Empty;

            // Uses the local date, so a new file begins at local midnight.
            var dateStr = DateTime.Now.ToString("yyyy-MM-dd");
            return Path.Combine(LogDirectory, $"log_{dateStr}.txt");
        }

        /// <summary>
        /// لاگ اطلاعات عمومی
        /// </summary>
        public static void Info(string message)
        {
            WriteLog("INFO", message);
        }

        /// <summary>
        /// لاگ هشدار
        /// </summary>
        public static void Warning(string message)
        {
            WriteLog("WARNING", message);
        }

        /// <summary>
        /// لاگ خطا با جزئیات کامل StackTrace
        /// </summary>
        public static void Error(string message, Exception? ex = null)
        {
            var fullMessage = message ?? string.Empty;

            if (ex != null)
            {
                // The exception's ToString includes its type, message, stack trace and any inner
                // exceptions.
                fullMessage +=
                    Environment.NewLine +
                    "Exception Details:" +
                    Environment.NewLine +
                    ex;
            }

            WriteLog("ERROR", fullMessage);
        }

        /// <summary>
        /// لاگ اشکال‌زدایی (بدون عملکرد)
        /// </summary>
        public static void Debug(string message)
        {
        }

        private static void WriteLog(string level, string message)
        {
            if (string.IsNullOrEmpty(LogDirectory))
                return;

            try
            {
                // Rotation and append run under the same lock, so no writer appends to a file
                // while it is being moved.
                lock (LockObject)
                {
                    var logFile = GetLogFilePath();
                    if (string.IsNullOrEmpty(logFile))
                        return;

                    if (File.Exists(logFile))
                    {
                        var info = new FileInfo(logFile);
                        if (info.Length >= MaxLogFileSize)
                        {
                            // The archive name carries the time to the millisecond plus a GUID, so
                            // repeated rotations do not reuse a name. The next append then creates
                            // a fresh file under the day's name.
                            var archiveName = $"log_{DateTime.Now:yyyy-MM-dd_HH-mm-ss-fff}_{Guid.NewGuid():N}.old.txt";

                            var archivePath =
                                Path.Combine(LogDirectory, archiveName);

                            File.Move(logFile, archivePath);
                        }
                    }

                    var logEntry =
                        $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} " +
                        $"[{level}] " +
                        $"{message ?? string.Empty}";

                    // Entries are written as UTF-8 without a byte-order mark.
                    File.AppendAllText(
                        logFile,
                        logEntry + Environment.NewLine,
                        new UTF8Encoding(false)
                    );
                }
            }
            catch
            {
                // مهم: لاگ هرگز نباید باعث کرش برنامه شود
            }
        }

        /// <summary>
        /// پاکسازی فایل‌های قدیمی لاگ
        /// </summary>
        public static void ClearLogs(int daysToKeep = 7)
        {
            if (string.IsNullOrEmpty(LogDirectory))
                return;

            try
            {
                lock (LockObject)
                {
                    if (!Directory.Exists(LogDirectory))
                        return;

                    // Values below one become one, so a call with 0 still keeps files written in
                    // the last day.
                    daysToKeep = Math.Max(1, daysToKeep);

                    var cutoffDate =
                        DateTime.UtcNow.AddDays(-daysToKeep);

                    // The pattern matches both daily files and rotated .old.txt archives.
                    var files =
                        Directory.GetFiles(LogDirectory, "*.txt");

                    foreach (var file in files)
                    {
                        try
                        {
                            var fileInfo = new FileInfo(file);

                            // Age is judged by last write time in UTC. With the default of 7, a
                            // file last written more than seven days ago is deleted.
                            if (fileInfo.LastWriteTimeUtc < cutoffDate)
                            {
                                // A file that cannot be deleted is skipped, and the remaining
                                // files are still processed.
                                fileInfo.Delete();
                            }
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// دریافت مسیر پوشه لاگ
        /// </summary>
        public static string GetLogDirectory() => LogDirectory;
    }
}
