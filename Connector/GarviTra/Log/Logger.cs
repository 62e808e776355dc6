using System;
using System.IO;
using Zaltavex.GarviTra.Interfaces;

namespace Zaltavex.GarviTra.Log
{
    /// <summary>
    /// The add-in's log: one line a message, in a file a day named by LogNamesRepository, in the
    /// logs folder. Until that folder is known the lines wait in memory and are copied into the
    /// file when it opens. The static Write/WriteEx face (setup shim) writes through Instance.
    /// </summary>
    public partial class Logger
    {
        /// <summary>
        /// Longest message written while TrimMessage is on.
        /// </summary>
        private const int MaxMessageLength = 4096;

        private static readonly Logger s_instance = new Logger();

        private readonly object m_locker = new object();

        private ILogTarget m_target;

        private string m_fileName;

        private Logger()
        {
            Enabled = true;
            TrimMessage = true;
        }

        public static Logger Instance
        {
            get { return s_instance; }
        }

        /// <summary>
        /// When off, messages are dropped.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// When on, messages longer than MaxMessageLength are cut.
        /// </summary>
        public bool TrimMessage { get; set; }

        /// <summary>
        /// A program that keeps a log of its own (setup: Setup.Core.Log) points this at it; the
        /// messages then go there instead of the log file.
        /// </summary>
        public Action<string> Output { get; set; }

        public void WriteLog(string message)
        {
            WriteLog(LogLevel.NormalPriority, message);
        }

        public void WriteLog(LogLevel level, string message)
        {
            if (!Enabled)
            {
                return;
            }
            if (TrimMessage && message != null && message.Length > MaxMessageLength)
            {
                message = message.Substring(0, MaxMessageLength) + "...";
            }
            Action<string> output = Output;
            if (output != null)
            {
                output(message);
                return;
            }
            string line = DecorateLog("[" + level + "] " + message);
            lock (m_locker)
            {
                try
                {
                    Target().WriteLog(line);
                }
                catch (IOException)
                {
                    // A log that cannot be written must not stop the caller.
                }
            }
        }

        public void WriteException(string message, Exception ex)
        {
            WriteLog(LogLevel.Error, string.Format("{0} - {1}{3}{2}", message, ex.Message, ex.StackTrace, Environment.NewLine));
        }

        /// <summary>
        /// The file of today, opened on first use and again when the date changes; the memory log
        /// while no logs folder is known or the file cannot be opened.
        /// </summary>
        private ILogTarget Target()
        {
            string directory = null;
            GetLogsDirectory(ref directory);
            string fileName = LogNamesRepository.GetDateFileName();
            // A file deleted under the log (uninstall deletes the logs folder) is opened anew.
            if (directory == null || (m_target is FileLog && fileName == m_fileName && File.Exists(((FileStream)m_target.GetStream()).Name)))
            {
                return m_target ?? (m_target = OpenMemoryLog());
            }

            FileLog file = FileLog.Open(directory, fileName);
            if (file == null)
            {
                return m_target ?? (m_target = OpenMemoryLog());
            }
            if (m_target != null)
            {
                if (m_target is MemoryLog)
                {
                    ((MemoryLog)m_target).CopyTo(file);
                }
                m_target.Dispose();
            }
            m_fileName = fileName;
            m_target = file;
            return file;
        }

        private static ILogTarget OpenMemoryLog()
        {
            MemoryLog log = new MemoryLog();
            log.Open();
            return log;
        }

        /// <summary>
        /// Gives the logs folder (LogsPaths); left null where it is not built in.
        /// </summary>
        static partial void GetLogsDirectory(ref string directory);

        /// <summary>
        /// A log file appended to. When the day's file is held by another process the next free
        /// "name.N.txt" is taken, a name LogNamesRepository.IsLogFileName accepts.
        /// </summary>
        private class FileLog : ILogTarget
        {
            private FileStream m_stream;
            private StreamWriter m_writer;

            public static FileLog Open(string directory, string fileName)
            {
                try
                {
                    Directory.CreateDirectory(directory);
                }
                catch (Exception)
                {
                    return null;
                }
                for (int index = 1; index < 100; index++)
                {
                    string name = index == 1 ? fileName : Path.ChangeExtension(fileName, index + ".txt");
                    FileLog log = new FileLog();
                    try
                    {
                        log.m_stream = new FileStream(Path.Combine(directory, name), FileMode.Append, FileAccess.Write, FileShare.Read);
                        log.m_writer = new StreamWriter(log.m_stream);
                        return log;
                    }
                    catch (UnauthorizedAccessException)
                    {
                        return null;
                    }
                    catch (IOException)
                    {
                    }
                }
                return null;
            }

            public Stream GetStream()
            {
                return m_stream;
            }

            public void WriteLog(string msg)
            {
                m_writer.WriteLine(msg);
                m_writer.Flush();
            }

            public void Open()
            {
            }

            public void Close()
            {
                m_writer.Flush();
            }

            public void Dispose()
            {
                m_writer.Dispose();
            }
        }

        /// <summary>
        /// Writes through Logger.Instance with its source's name in front of each message.
        /// </summary>
        public class Helper
        {
            private readonly string m_name;

            public Helper(string name)
            {
                m_name = name;
            }

            public void WriteLog(LogLevel level, string message)
            {
                Instance.WriteLog(level, "[" + m_name + "] " + message);
            }
        }
    }
}
