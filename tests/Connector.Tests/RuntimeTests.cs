using System;
using System.IO;
using Xunit;
using Zaltavex.GarviTra.Log;

namespace Connector.Tests
{
    public class RuntimeTests
    {
        [Fact]
        public void LogFileNamesAreTheOnesUninstallRecognises()
        {
            // The logger names its files by date, numbered when taken; DeleteLogsDirectory
            // deletes only names IsLogFileName accepts.
            string name = LogNamesRepository.GetDateFileName();
            Assert.True(LogNamesRepository.IsLogFileName(name));
            Assert.True(LogNamesRepository.IsLogFileName(Path.ChangeExtension(name, "2.txt")));
            Assert.False(LogNamesRepository.IsLogFileName(LogNamesRepository.GetFileName()));
            Assert.False(LogNamesRepository.IsLogFileName("notes.txt"));
        }
    }
}
