using System;
using System.IO;

namespace CalraVia.Logger
{
    /// <summary>
    /// Writes the structured log file (one line an entry, in fixed fields) and the diagnostic log
    /// file (a header line, then the message as it is) in LogPath, while logging is on. Both file
    /// names are made from the name and version given to the constructor.
    /// </summary>
    public class BtLogger
    {
        private string glFileName;
        private string glLogPath;
        private bool glLogging;
        // Calls come from timer, network and callback threads at once
        private readonly object _writeLock = new object();

        public BtLogger(string name, int major, int minor, int revision, string logPath)
        {
            glFileName = string.Format("{0}_{1:00}{2:00}{3:00}", name, major, minor, revision);
            glLogPath = logPath;
        }

        public string LogPath
        {
            get
            {
                return glLogPath;
            }
            set
            {
                glLogPath = value;
            }
        }

        public void StartLog()
        {
            glLogging = true;
        }

        public void StopLog()
        {
            glLogging = false;
        }

        public bool IsLogging()
        {
            return glLogging;
        }

        // Write to the structured log file
        public void AppendSLL(string assembly, string method, string message)
        {
            Append(".sll.log", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} | {1,-16} | {2,-36} | {3}\r\n", DateTime.Now, assembly, method, message));
        }

        // Write to the diagnostic log file
        public void AppendMLL(string assembly, string method, string title, string message)
        {
            Append(".mll.log", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} | {1} | {2} | {3}\r\n{4}\r\n\r\n", DateTime.Now, assembly, method, title, message));
        }

        private void Append(string extension, string entry)
        {
            lock (_writeLock)
            {
                if (glLogging)
                {
                    // A changed or missing folder takes effect at the next entry
                    Directory.CreateDirectory(glLogPath);
                    File.AppendAllText(Path.Combine(glLogPath, glFileName + extension), entry);
                }
            }
        }
    }
}
