/*
 * Writes timestamped log lines to the console and to one file per calendar month in a Logs folder
 * under the application base directory, serialized by a lock. Debug lines pass only when
 * OzProgram.DebugMode is set, and console output appears only in console mode once the console is
 * open. An exception outside the guarded file append, or a log folder that cannot be created,
 * turns logging off for the rest of the process; a failed append only loses that one line.
 */
using System;
using System.IO;

namespace Ozeki
{
    public enum LogLevel
    {
        Debug,
        Information,
        Warning,
        Error
    }

    public static class OzLogger
    {
        private static Object _logLock = new object();
        private static bool _loggingDisabled;

        private static bool deleteNeeded = false;
        /// <summary>
        /// currentMonth holds the two-digit month whose file currentPath names. It stays null until
        /// the first successful lookup.
        /// </summary>
        private static String currentMonth;
        private static String currentPath;

        public static void Log(string logSource, LogLevel level, string logMessage)
        {
            if (_loggingDisabled) return;

            // check debug mode
            if (!OzProgram.DebugMode && level == LogLevel.Debug) return;

            if (_logLock == null)
            {
                _logLock = new object();
            }

            lock (_logLock)
            {
                // Checked again inside the lock because another thread may have turned logging off
                // while this one waited.
                if (_loggingDisabled) return;
                try
                {
                    string prefix = DateTime.Now + " " + getLogLevelAsString(level) + " " + logSource + ": ";
                    string log = prefix + logMessage;

                    logToScreen(log);
                    logTofile(log);
                }
                catch
                {
                    _loggingDisabled = true;
                }
            }
        }

        private static void logToScreen(string log)
        {
            if (OzProgram.Mode == OzRunMode.Console && OzProgram.ConsoleOpen)
            {
                Console.WriteLine(log);
            }
        }

        private static void logTofile(string log)
        {
            // The lookup can disable logging and return null, so the flag is tested before the
            // path is used.
            var logPath = getCurrentLogFile();
            if (_loggingDisabled) return;

            try
            {
                using (StreamWriter sw = File.AppendText(logPath))
                {
                    sw.WriteLine(log);
                }
            }
            catch { }

        }

        private static string getCurrentLogFile()
        {
            var m = DateTime.Now.ToString("MM");
            if (currentMonth == m) return currentPath;

            var dir = Path.Combine(OzFileManager.ExeDir(), "Logs");
            currentPath = Path.Combine(dir, "Log_" + m + ".txt");

            string error;
            if (!OzFileManager.CreateDirIfNE(dir, out error))
            {
                logToScreen(DateTime.Now + " " + getLogLevelAsString(LogLevel.Error) + " Logger: Could not open log file. " + currentPath + ". " + error);
                _loggingDisabled = true;
                return null;
            }

            // On a month change, the new month's file left from a year earlier is deleted so the
            // month starts empty. For example, going from 03 to 04 removes Log_04.txt before the
            // first append. The first lookup after startup keeps the existing file and appends to
            // it.
            if (!String.IsNullOrEmpty(currentMonth)) deleteLogFileIfExists();

            currentMonth = m;
            return currentPath;
        }

        private static void deleteLogFileIfExists()
        {
            try
            {
                if (File.Exists(currentPath)) File.Delete(currentPath);
            }
            catch { }
        }

        private static string getLogLevelAsString(LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Debug:
                    return "DEBU";
                case LogLevel.Information:
                    return "INFO";
                case LogLevel.Warning:
                    return "WARN";
                default:
                    return "ERRO";
            }
        }
    }
}
