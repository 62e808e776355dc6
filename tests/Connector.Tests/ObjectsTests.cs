/*
 * Checks the folder and item models on their own. A folder's IMAP path, name and rights come from
 * its display path and its share type. An item's flags and tags map to the number and tag hash
 * that storage keeps.
 */
using Xunit;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorObjects.Objects;

namespace Connector.Tests
{
    public class ObjectsTests
    {
        [Fact]
        public void AFolderBuiltFromOutlookNamesItsImapPathAndRightsFromItsShare()
        {
            var own = new Folder { DisplayPath = "Projekte/Müller", DisplayName = "Müller" };
            // The IMAP path is the display path in modified UTF-7 until FullPath is set; after
            // that, the set value is returned as is.
            Assert.Equal("Projekte/M&APw-ller", own.FullPath);
            Assert.Equal("M&APw-ller", own.Name);
            own.FullPath = "INBOX.Renamed";
            Assert.Equal("INBOX.Renamed", own.FullPath);
            // A folder of default share type gets these rights with no session rights set.
            Assert.True(own.CanAddFolder && own.CanDeleteItem);

            var shared = new Folder { ShareType = ShareType.Shared, FolderSessionRights = SessionRights.iaclLookup | SessionRights.iaclRead | SessionRights.iaclInsert };
            Assert.True(shared.CanAddItem);
            // For a shared folder the rights follow FolderSessionRights: insert allows adding
            // items, while change, delete, folder creation and administration stay off.
            Assert.False(shared.CanChangeItem || shared.CanDeleteItem || shared.CanAddFolder || shared.CanAdministerFolder);
        }

        [Fact]
        public void AnItemsFlagsAndTagsMapToTheStoredNumberAndHash()
        {
            var item = new Item(null) { IsSeen = true, IsAnswered = true };
            // Seen and Answered together store as 17. Setting FlagsNum replaces every flag, so
            // Seen is off afterwards.
            Assert.Equal(17, item.FlagsNum);
            item.FlagsNum = (long)(Item.Flags.Flagged | Item.Flags.Completed);
            Assert.True(item.IsFlagged && item.IsFlaggedAsCompleted && !item.IsSeen);

            Assert.Equal("", item.CreatedTagsHash);
            item.OutlookTags = "Work, Red";
            Assert.Equal(new[] { "Work", "Red" }, item.Tags);
            string hash = item.CreatedTagsHash;
            // The hash ignores tag order, case and whether commas or semicolons separate the tags.
            // An item with no tags hashes to "".
            item.OutlookTags = "red;work";
            Assert.Equal(hash, item.CreatedTagsHash);
        }
    }
}
