using System.Reflection;
using System.Xml;
using OutlookConnectorLicense.Core;
using Xunit;

namespace Connector.Tests
{
    /// <summary>
    /// The licence check as the add-in's start (Verify) and setup (Activate) call it. The licence
    /// server's fixed address is not reachable here, so every call to it is refused.
    /// </summary>
    public class LicenseTests
    {
        private static string StoredRecord(string productCode)
        {
            return new LicenseActions(productCode).LicenseXml;
        }

        private static void ClearRecord()
        {
            new LicenseActions(new LicensePlugin().ProductCode).DeleteLicenseXml();
        }

        [Fact]
        public void FirstStartWithNoLicenceWritesTheTrialRecordThatTheNextStartReads()
        {
            ClearRecord();
            var plugin = new LicensePlugin();
            Assert.True(plugin.Verify());

            var record = new XmlDocument();
            record.LoadXml(StoredRecord(plugin.ProductCode));
            Assert.Equal("14", record.SelectSingleNode("/license/expiredDay").InnerText);
            Assert.Equal("0", record.SelectSingleNode("/license/active").InnerText);
            Assert.Equal("", record.SelectSingleNode("/license/secret").InnerText);

            var later = new LicensePlugin();
            Assert.Equal(14, later.ExpiredDay);
            Assert.False(later.IsActivated);
        }

        [Fact]
        public void RefusedActivationReturnsFalseAndStoresNoLicence()
        {
            ClearRecord();
            var plugin = new LicensePlugin();
            Assert.False(plugin.Activate("AAAA-BBBB-CCCC-DDDD"));
            Assert.Equal("", StoredRecord(plugin.ProductCode));
        }

        [Theory]
        [InlineData(14, "", "0", true)]         // trial within its days: the add-in runs on trial
        [InlineData(-1, "", "0", false)]        // trial past its end, no key from the server: cancelled
        [InlineData(-1, "secret", "1", false)]  // activated licence the server does not confirm: refused
        public void VerifyFollowsTheStoredRecordState(int expiredDay, string secret, string active, bool runs)
        {
            ClearRecord();
            var writer = new LicensePlugin();
            // The record as the plugin itself writes it (trial, activation and daily verification).
            string xml = (string)typeof(LicensePlugin).GetMethod("XmlStringLicense", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(writer, new object[] { expiredDay, "user@example.com", secret, active, null, true });
            new LicenseActions(writer.ProductCode).LicenseXml = xml;

            Assert.Equal(runs, new LicensePlugin().Verify());
        }
    }
}
