/*
 * Tests two helpers of the connector's definitions. FolderRights parses an ACL letter string and
 * writes it back in its own fixed letter order. Packer.ReadLine parses ';'-terminated
 * "#name-(size)-(parts)" headers one call at a time and returns false for a header it cannot use.
 */
using System.IO;
using System.Text;
using Setup.Core.InstallActions.CommonActions;
using Xunit;
using Zaltavex.OutlookConnectorDefs.Objects;

namespace Connector.Tests
{
    public class DefsTests
    {
        [Fact]
        public void FolderRightsReadsAclAndWritesItBackInItsOwnOrder()
        {
            // The ten input letters grant item writing, changing and deleting and folder deletion,
            // but not administration.
            var rights = new FolderRights("lrswipkxte");
            Assert.True(rights.ItemsWrite && rights.ItemsModify && rights.ItemsDelete && rights.FolderDelete);
            Assert.False(rights.Administer);
            // The same ten letters come back rearranged into the class's own order, so
            // "lrswipkxte" gives "ripswetlkx".
            Assert.Equal("ripswetlkx", rights.GetRightsString());
            // Letter pairs: "i" without "p" grants no item writing.
            Assert.Equal("rl", new FolderRights("lri").GetRightsString());
        }

        [Fact]
        public void PackerReadsHeadersUntilTheDataEnds()
        {
            // Three headers follow each other: a full one, one with no size or parts, and a last
            // one that has no closing ';'.
            var data = Encoding.ASCII.GetBytes("#Connector.dll-(12)-(TV:1.2,TD:Bin,TD:x64);#bad header;#tail-(3)-(TD:A)");
            using (var stream = new MemoryStream(data))
            {
                Assert.True(Packer.ReadLine(stream, out string name, out string version, out string dir, out int size));
                Assert.Equal("Connector.dll", name);
                Assert.Equal("1.2", version);
                // Each TD part becomes a folder ending in a backslash, so "TD:Bin,TD:x64" gives
                // "Bin\x64\"; the TV part gives the version.
                Assert.Equal("Bin\\x64\\", dir);
                Assert.Equal(12, size);
                // The header with no size or parts gives false, and the next call still reads on
                // to the tail.
                Assert.False(Packer.ReadLine(stream, out name, out version, out dir, out size));
                // A last header with no ';' counts as the end of data.
                Assert.False(Packer.ReadLine(stream, out name, out version, out dir, out size));
            }
        }
    }
}
