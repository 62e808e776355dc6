using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.GarviTra.Threads;
using Zaltavex.OutlookConnectorStorage.Settings;
using ZaltaVex.OutlookConnectorTools.Version;

namespace Connector.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public void FolderBasedQueueTakesPriorityThenThePreferredFolderThenFolderByFolder()
        {
            var queue = new FolderBasedQueue<string>();
            int signals = 0;
            queue.NewItemAdded += (s, e) => signals++;
            queue.Enqueue("A", "a1");
            queue.Enqueue("B", "b1");
            queue.Enqueue("A", "a2");
            queue.Enqueue("C", "c1");
            queue.EnqueuePriority("B", "p1");
            Assert.Equal(5, signals);

            Assert.Equal("p1", queue.Dequeue());
            Assert.Equal("a1", queue.Dequeue());
            queue.SetFolder("C");
            Assert.Equal("c1", queue.Dequeue());
            // The preferred folder is empty: the folder waiting longest goes on until empty.
            Assert.Equal("a2", queue.Dequeue());
            Assert.Equal("b1", queue.Dequeue());
            Assert.True(queue.IsEmpty);
            Assert.Null(queue.Dequeue());

            queue.Seal();
            queue.Enqueue("A", "late");
            Assert.True(queue.IsSealed && queue.IsEmpty);
            Assert.Equal(5, signals);
        }

        [Theory]
        [InlineData("INBOX/Sent", "INBOX/Sent")]
        [InlineData("Tom & Jerry", "Tom &- Jerry")]
        [InlineData("Kalendář/Úkoly", "Kalend&AOEBWQ-/&ANo-koly")]
        [InlineData("日本語", "&ZeVnLIqe-")]
        public void ImapFolderNamesGoToModifiedUtf7AndBack(string name, string wire)
        {
            Assert.Equal(wire, Conversions.EncodeModifiedBase64(name));
            Assert.Equal(name, Conversions.DecodeModifiedBase64(wire));
        }

        [Fact]
        public void ProvisionValuesSurviveTheUrlEncodingTheDatabaseStoresThemIn()
        {
            const string value = "a+b c&d=100% ü";
            string stored = Conversions.URLEncode(value);
            Assert.DoesNotContain(" ", stored);
            Assert.DoesNotContain("&", stored);
            Assert.Equal(value, Conversions.URLDecode(stored));
            Assert.Null(Conversions.URLDecode(Conversions.URLEncode(null)));
            // The invitation URL form: '+' stays a plus, a space is %20.
            Assert.Equal("Shared%2BTeam%20Folder", Conversions.SafeURLEncode("Shared+Team Folder"));
            Assert.Equal("Shared+Team Folder", Conversions.SafeURLDecode("Shared%2BTeam+Folder"));
        }

        [Theory]
        [InlineData("10.3.2", "10.3.3", -1)]
        [InlineData("9.9.9", "10.3.3", -1)]
        [InlineData("10.4.1", "10.4.0 (2011-08-19)", 1)]
        [InlineData("10.4.0", "10.4.0 (2011-08-19)", 1)]
        [InlineData("10.4.0-1.5", "10.4.0", 1)]
        [InlineData("10.4.0 (2011-08-19)", "10.4.0 (2011-08-19)", 0)]
        public void ServerVersionComparesAsTheImapSessionChecksTheServer(string found, string required, int expected)
        {
            Assert.Equal(expected, ServerVersion.Compare(found, required));
        }

        [Fact]
        public void LoggerWritesTheDaysFileThatUninstallRecognises()
        {
            string marker = Guid.NewGuid().ToString();
            // The setup points the log at its own; the add-in's goes to the file.
            Logger.Instance.Output = null;
            Logger.Instance.WriteLog(LogLevel.Info, marker);

            // The file is named by date, numbered when taken; DeleteLogsDirectory deletes only
            // names IsLogFileName accepts.
            string name = LogNamesRepository.GetDateFileName();
            Assert.True(LogNamesRepository.IsLogFileName(name));
            Assert.True(LogNamesRepository.IsLogFileName(Path.ChangeExtension(name, "2.txt")));
            Assert.False(LogNamesRepository.IsLogFileName(LogNamesRepository.GetFileName()));
            string path = Path.Combine(LogsPaths.GetNewLogsDirectory(), name);
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains(marker, reader.ReadToEnd());
            }
        }

        [Fact]
        public void LoggerFacesReachTheLogAProgramPointsItAt()
        {
            var lines = new List<string>();
            Logger.Instance.Output = lines.Add;
            try
            {
                Logger.Write("setup step");
                Logger.WriteEx("failed", new InvalidOperationException("boom"));
                new Logger.Helper("IMAP").WriteLog(LogLevel.DEBUG, "LOGIN");
                Logger.Instance.WriteLog(LogLevel.Warning, new string('x', 5000));
            }
            finally
            {
                Logger.Instance.Output = null;
            }
            Assert.Equal("setup step", lines[0]);
            Assert.StartsWith("failed - boom", lines[1]);
            Assert.Equal("[IMAP] LOGIN", lines[2]);
            Assert.True(lines[3].Length < 5000);
        }

        private class Worker : MultiThreadBase
        {
            public readonly List<string> Names = new List<string>();

            public Worker()
            {
                AddWorkerThreadHandlers("LOOP_A", Loop);
                AddWorkerThreadHandlers("LOOP_B", Loop);
            }

            private void Loop()
            {
                lock (Names)
                {
                    Names.Add(Thread.CurrentThread.Name);
                }
                while (!m_abort)
                {
                    m_stopEvt.Wait(60000);
                }
            }

            public bool AllEnded()
            {
                return m_workerThreads.TrueForAll(t => t.Join(2000));
            }
        }

        [Fact]
        public void WorkerLoopsRunOnNamedThreadsUntilStopWakesThem()
        {
            var worker = new Worker();
            worker.Start();
            SpinWait.SpinUntil(() => { lock (worker.Names) { return worker.Names.Count == 2; } }, 2000);
            worker.Stop();
            Assert.True(worker.AllEnded());
            worker.Names.Sort();
            Assert.Equal(new[] { "LOOP_A", "LOOP_B" }, worker.Names);
        }
    }
}
