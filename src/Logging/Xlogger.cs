/*
 * Writes log lines to one file per logger name and per day, creating the day's folder as needed.
 * Every instance shares one static lock, so lines from all loggers in the process are appended one
 * at a time.
 */
using System;
using System.IO;
using DRAVEVIA.CIU.Common;

namespace DRAVEVIA.CIU.Logging
{
    /// <summary>
    /// Appends timestamped lines to LogDirectory/yyyy-MM-dd/NAME.log.
    /// </summary>
    public class Xlogger
    {
        private static readonly object s_Lock = new object();

        public Xlogger(string name)
        {
            Name = name;
        }

        public string Name { get; }

        /// <summary>
        /// Uses the local date, so files roll over at local midnight: a line at 23:59 goes to that
        /// day's folder, the next minute's line to the new one.
        /// </summary>
        public string FilePath => Path.Combine(FileUtils.LogDirectory, DateTime.Now.ToString("yyyy-MM-dd"), Name + ".log");

        public void Debug(string message) => Write("DEBUG", message, null);

        public void Debug(string message, Exception exception) => Write("DEBUG", message, exception);

        public void Info(string message) => Write("INFO", message, null);

        public void Info(string message, Exception exception) => Write("INFO", message, exception);

        public void Warn(string message) => Write("WARN", message, null);

        public void Warn(string message, Exception exception) => Write("WARN", message, exception);

        public void Error(string message) => Write("ERROR", message, null);

        public void Error(string message, Exception exception) => Write("ERROR", message, exception);

        private void Write(string level, string message, Exception exception)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            // The exception's ToString, with its type, message and stack trace, follows on its own
            // lines.
            if (exception != null) line += exception + Environment.NewLine;
            lock (s_Lock)
            {
                var path = FilePath;
                // CreateDirectory does nothing when the folder exists; running it on every write
                // makes a new day's folder appear with its first line.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A failing write, such as a locked file, throws to the caller.
                File.AppendAllText(path, line);
            }
        }
    }
}
