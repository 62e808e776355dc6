/*
 * Setup's own log: a shared instance that writes timestamped, thread-tagged lines into a memory
 * buffer or a file, optionally echoed to stdout. Initialize selects or switches the target and
 * carries what was logged so far into the new one. The file location comes from the command-line
 * log name, the logs directory or the setup temp path. On uninstall with a memory target, Close
 * saves the buffer to a temp file.
 */
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorStorage.Settings;
using System;
using System.IO;
using System.Threading;

namespace Setup.Core
{
    public class Log
    {
        /// <summary>
        /// Starts as Memory but with no stream, so lines written before the first Initialize are
        /// dropped.
        /// </summary>
        private Target m_target = Target.Memory;
        private Stream m_stream;
        private StreamWriter m_writer;

        #region Singleton
        private Log() { }

        public static Log Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly Log instance = new Log();
        }
        #endregion

        public enum Target
        {
            Memory = 0,
            File,
            MemoryAndStdOut
        }
        /// <summary>
        /// Static and set once, so every caller in the process gets the same "setuplog." +
        /// GetDatePart() + ".txt" name.
        /// </summary>
        private static string m_filename = string.Empty;
        public static string FileName
        {
            get
            {
                if (string.IsNullOrEmpty(m_filename))
                {
                    m_filename = "setuplog." + GetDatePart() + ".txt";
                }
                return m_filename;
            }
        }

        /// <summary>
        /// Uninstall goes straight to the setup temp path. Otherwise it tries the new logs
        /// directory, then the temp path, then the system temp folder. A throw from CreateDirectory
        /// is caught by the caller, not here.
        /// </summary>
        private string GetLogTargetDir()
        {
            if (Installer.Instance.Config.InitializeAs == Setup.Core.InstallerConfig.Initialization.Uninstall)
            {
                return Installer.Instance.Config.TempPath;
            }
            DirectoryInfo dirInfo = Directory.CreateDirectory(LogsPaths.GetNewLogsDirectory());
            if (dirInfo.Exists)
            {
                return dirInfo.FullName;
            }
            else
            {
                dirInfo = Directory.CreateDirectory(Installer.Instance.Config.TempPath);
                if (dirInfo.Exists)
                {
                    return dirInfo.FullName;
                }
            }
            return Path.GetTempPath();
        }

        /// <summary>
        /// On failure, retries once in the same directory under FileName, so a failing
        /// "D:\logs\custom.txt" becomes "D:\logs\setuplog.&lt;stamp&gt;.txt". If that name is the
        /// one that failed, it returns null and Initialize falls back to memory.
        /// </summary>
        private Stream CreateFile(string filename)
        {
            Stream retStream = null;
            try
            {
                retStream = File.Create(filename);
            }
            catch (Exception exc)
            {
                WriteException("Failed to open/create log file " + filename, exc);
                string newFilename = Path.Combine(Path.GetDirectoryName(filename), FileName);
                if (!newFilename.Equals(filename))
                {
                    retStream = CreateFile(newFilename);
                }
                else
                {
                    retStream = null;
                }
            }
            return retStream;
        }

        private Stream CreateFile()
        {
            string filename = string.Empty;
            try
            {
                // A bare name from the command line is placed in the target directory; a name with
                // a directory is used as given.
                if (string.IsNullOrEmpty(Path.GetDirectoryName(Installer.Instance.Arguments.ArgLogFile)))
                {
                    filename = Path.Combine(GetLogTargetDir(), Installer.Instance.Arguments.ArgLogFile);
                }
                else
                {
                    filename = Installer.Instance.Arguments.ArgLogFile;
                }
                return CreateFile(filename);
            }
            catch (Exception exc)
            {
                WriteException("Failed to open/create log file " + filename, exc);
                return null;
            }
        }

        public static string GetDatePart()
        {
            return DateTime.Now.ToString("yyyy-MM-dd_HHmmssFFF");
        }

        public void Initialize(Target target)
        {
            // Repeat calls with the current target and an open writer do nothing.
            if (m_target == target && m_stream != null && m_writer != null)
            {
                //Log is initialized
                return;
            }
            m_target = target;
            if (m_writer != null)
            {
                m_writer.Flush();
            }
            // Earlier content is read out before the old stream is disposed and then written into
            // the new one, so switching targets loses nothing. The writer goes first, as
            // disposing it flushes into its stream.
            string log = LogToString();
            if (m_writer != null)
            {
                m_writer.Dispose();
                m_writer = null;
            }
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
            }

            switch (m_target)
            {
                case Target.File:
                    m_stream = CreateFile();
                    if (m_stream == null)
                    {
                        // An uncreatable file still leaves the log working, in memory.
                        m_stream = new MemoryStream();
                    }
                    break;
                case Target.Memory:
                case Target.MemoryAndStdOut:
                    m_stream = new MemoryStream();
                    break;
            }

            if (m_stream != null)
            {
                m_writer = new StreamWriter(m_stream);
            }

            if (!string.IsNullOrEmpty(log))
            {
                m_writer.Write(log);
                m_writer.Flush();
            }

            // Also prints the carried-over content when switching to MemoryAndStdOut; lines
            // written afterwards are echoed by WriteNoDate.
            if (m_target == Target.MemoryAndStdOut)
            {
                Console.Out.Write(log);
            }
        }

        public void WriteException(string message, Exception ex)
        {
            // Writes the message, " - ", the exception text, a line break, then the stack trace.
            this.Write(string.Format("{0} - {1}{3}{2}", message, ex.Message, ex.StackTrace, Environment.NewLine));
        }

        public void WriteNoDate(string line)
        {
            // Stdout echo happens even with no stream open. The lock on the stream keeps lines
            // from different threads whole, and write errors are swallowed and reported only on
            // stdout.
            string curData = string.Format("[Thread:{0}] {1}", Thread.CurrentThread.ManagedThreadId, line);
            if (m_target == Target.MemoryAndStdOut)
            {
                Console.Out.WriteLine(curData);
            }
            try
            {
                if (m_writer != null && m_stream != null)
                {
                    lock (m_stream)
                    {
                        m_writer.WriteLine(curData);
                        m_writer.Flush();
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_target == Target.MemoryAndStdOut)
                {
                    Console.Out.WriteLine($"Attempt to write log to stream failed with exception: {ex.Message}");
                }
            }
        }

        public void Write(string message)
        {
            WriteNoDate(string.Format("[{0}] {1}", DateTime.Now, message));
        }

        public string LogToString()
        {
            string log = string.Empty;
            if (m_writer != null)
            {
                m_writer.Flush();
            }
            if (m_stream != null)
            {
                lock (m_stream)
                {
                    m_stream.Seek(0, SeekOrigin.Begin);
                    // The reader is not disposed, because that would close m_stream. ReadToEnd
                    // leaves the position at the end, so later lines append.
                    log = new StreamReader(m_stream).ReadToEnd();
                }
            }
            return log;
        }

        public void Close()
        {
            // Only a memory log is handed to FsManip under FileName, since its content would
            // otherwise vanish with the process.
            if (Installer.Instance.Config.InitializeAs == Setup.Core.InstallerConfig.Initialization.Uninstall && m_target == Target.Memory)
            {
                FsManip fsm = new FsManip();
                fsm.DeployStreamToTempFile(m_stream, FileName);
            }
            // Closing the writer also closes its stream, so nothing more reaches this log
            // afterwards.
            if (m_writer != null)
            {
                m_writer.Close();
                m_writer.Dispose();
            }
        }

        public void WriteFromFile(string logFile)
        {
            foreach (var line in File.ReadAllLines(logFile))
            {
                // Each line gets the source file's name and no timestamp, e.g. "a.log: text".
                WriteNoDate(string.Format("{0}: {1}", Path.GetFileName(logFile), line));
            }
        }
    }
}
