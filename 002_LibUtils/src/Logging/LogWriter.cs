/*
 * Each LogWriter opens its own file, named after the local time of its creation, in the given
 * folder or in a Logs folder under the personal folder. OnLogEntryAdded has the shape of an event
 * handler and writes and flushes one line per entry under a lock. After CloseLogFile the writer is
 * null, and later entries are dropped.
 */
using System;
using System.IO;

namespace LibUtils
{
    /// <summary>
    /// Writes the server's log entries to a file of the app's private folder, one line each.
    /// </summary>
    public class LogWriter
    {
        private readonly object m_syncLock = new object();
        private StreamWriter m_logFile;

        public LogWriter() : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Logs"))
        {
        }

        public LogWriter(string pLogDirectory)
        {
            Directory.CreateDirectory(pLogDirectory);
            // Two writers made in the same second share one file name; FileMode.Append adds to
            // that file.
            LogFilePath = Path.Combine(pLogDirectory, string.Format("{0:yyyy-MM-dd HH-mm-ss}.log", DateTime.Now));
            m_logFile = new StreamWriter(new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.Read));
        }

        public string LogFilePath { get; }

        public void OnLogEntryAdded(object sender, LogEntry entry)
        {
            lock (m_syncLock)
            {
                if (m_logFile != null)
                {
                    // The severity is padded to 12 characters so the times line up, as in "Error
                    // 14:03:07 [Server] text".
                    m_logFile.WriteLine("{0} {1} [{2}] {3}", entry.Severity.ToString().PadRight(12), entry.Time.ToString("HH:mm:ss"), entry.Source, entry.Message);
                    m_logFile.Flush();
                }
            }
        }

        public void CloseLogFile()
        {
            lock (m_syncLock)
            {
                m_logFile?.Dispose();
                m_logFile = null;
            }
        }
    }
}
