/*
 * Keeps log messages in an observable in-memory list capped at 200 entries and appends each one as
 * a line to a per-day file under the local application data folder; Info and Error both route
 * through Log, which stamps the time.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;

namespace Evnoro.Services
{
    public class LogEntry
    {
        public DateTime Time { get; set; }
        public string Level { get; set; } = "";
        public string Message { get; set; } = "";
        /// <summary>
        /// Shows only the time of day and the message, without the level.
        /// </summary>
        public string Display => $"[{Time:HH:mm:ss}] {Message}";
    }

    public class LogService
    {
        public ObservableCollection<LogEntry> Entries { get; } = new();
        private static readonly string LogDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evnoro", "logs");

        public LogService()
        {
            // Ensures the folder exists before Log appends to files in it; does nothing if it
            // already exists.
            Directory.CreateDirectory(LogDir);
        }

        public void Info(string message) => Log("INFO", message);
        public void Error(string message) => Log("ERROR", message);

        private void Log(string level, string message)
        {
            var entry = new LogEntry { Time = DateTime.Now, Level = level, Message = message };
            // At 200 entries the oldest is dropped first, so the list never grows past 200.
            if (Entries.Count >= 200) Entries.RemoveAt(0);
            Entries.Add(entry);

            // File logging
            try
            {
                // One file per calendar day, named by its year, month and day digits.
                string logFile = Path.Combine(LogDir, $"{DateTime.Today:yyyyMMdd}.log");
                // A failure to write is ignored by the empty catch, and the in-memory entry stays.
                File.AppendAllText(logFile, $"[{entry.Time:yyyy-MM-dd HH:mm:ss}] [{level}] {message}\n");
            }
            catch { }
        }
    }
}
