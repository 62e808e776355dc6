using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.OutlookConnectorDefs.Enums;

namespace Zaltavex.OutlookConnectorObjects.Objects
{
    /// <summary>
    /// One message or groupware item: its ids on the server (Uid, IWId), in Outlook (EntryID) and
    /// in the database (DBID), its IMAP flags and tags, and the temp file that carries its content.
    /// </summary>
    public class Item : IDisposable
    {
        /// <summary>
        /// IMAP flags; the numbers are stored in the database (items.flags).
        /// </summary>
        [Flags]
        public enum Flags
        {
            Answered = 1,
            Flagged = 2,
            Deleted = 4,
            Draft = 8,
            Seen = 16,
            Forwarded = 32,
            Completed = 64
        }

        private Stream m_stream;

        public Item(Folder parentFolder)
        {
            ParentFolder = parentFolder;
            Tags = new List<string>();
            DBTagsHash = "";
            ImipSequence = -1;
        }

        #region Identity
        public Folder ParentFolder { get; set; }
        public long DBID { get; set; }
        public long Uid { get; set; }
        public string IWId { get; set; }
        public string EntryID { get; set; }
        public long ModSeq { get; set; }
        #endregion

        #region Flags and tags
        public Flags RawFlags { get; set; }

        public long FlagsNum
        {
            get { return (long)RawFlags; }
            set { RawFlags = (Flags)value; }
        }

        public bool IsSeen { get { return HasFlag(Flags.Seen); } set { SetFlag(Flags.Seen, value); } }
        public bool IsAnswered { get { return HasFlag(Flags.Answered); } set { SetFlag(Flags.Answered, value); } }
        public bool IsForwarded { get { return HasFlag(Flags.Forwarded); } set { SetFlag(Flags.Forwarded, value); } }
        public bool IsFlagged { get { return HasFlag(Flags.Flagged); } set { SetFlag(Flags.Flagged, value); } }
        public bool IsFlaggedAsCompleted { get { return HasFlag(Flags.Completed); } set { SetFlag(Flags.Completed, value); } }

        private bool HasFlag(Flags flag)
        {
            return (RawFlags & flag) == flag;
        }

        private void SetFlag(Flags flag, bool on)
        {
            RawFlags = on ? RawFlags | flag : RawFlags & ~flag;
        }

        /// <summary>
        /// The item's tags (server keywords, Outlook categories).
        /// </summary>
        public List<string> Tags { get; private set; }

        /// <summary>
        /// The tags as Outlook writes categories: names joined by ", ".
        /// </summary>
        public string OutlookTags
        {
            get { return string.Join(", ", Tags); }
            set
            {
                Tags = (value ?? "").Split(new[] { ',', ';' }).Select(t => t.Trim()).Where(t => t.Length > 0).ToList();
            }
        }

        /// <summary>
        /// Hash of the current tags, order and case of the list aside; empty for no tags.
        /// </summary>
        public string CreatedTagsHash
        {
            get
            {
                if (Tags.Count == 0)
                {
                    return "";
                }
                return Conversions.EncryptMd5(string.Join("\n", Tags.Select(t => t.ToLowerInvariant()).Distinct().OrderBy(t => t, StringComparer.Ordinal)));
            }
        }

        /// <summary>
        /// Tags hash as last stored in the database.
        /// </summary>
        public string DBTagsHash { get; set; }
        #endregion

        #region Dates, sizes, hashes
        public DateTime LastModificationTime { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime InternalDate { get; set; }

        /// <summary>
        /// RFC822.SIZE of the message on the server.
        /// </summary>
        public long ExpectedSize { get; set; }

        /// <summary>
        /// ExpectedSize for comparison with the download threshold (bytes, int).
        /// </summary>
        public int NormalizedExpectedSize
        {
            get { return (int)Math.Max(0, Math.Min(ExpectedSize, int.MaxValue)); }
        }

        public long ContentSize { get; set; }
        public string ContentHash { get; set; }
        public string SpecialAttributes { get; set; }
        public int ImipSequence { get; set; }
        /// <summary>
        /// The event's iCalendar UID, as the appointment manager exports it.
        /// </summary>
        public string VersitUid { get; set; }
        #endregion

        #region Download state
        public bool FullyDownloaded { get; set; }
        public ItemPart DownloadOrder { get; private set; }
        public bool PropertyDownload { get; private set; }

        /// <summary>
        /// The server marked this item to be downloaded in full whatever the threshold.
        /// </summary>
        public bool IsFullDownload { get; set; }

        public void RequestDownload(ItemPart part)
        {
            DownloadOrder = part;
        }

        /// <summary>
        /// On-demand download of the whole item (property sync).
        /// </summary>
        public void RequestPropertyDownload()
        {
            PropertyDownload = true;
            DownloadOrder = ItemPart.Body;
        }
        #endregion

        #region Permissions and state
        public long Permissions { get; set; }

        /// <summary>
        /// Items with limited permissions (such as undisclosed events) may not be changed.
        /// </summary>
        public bool IsReadOnly { get { return Permissions != 0; } }

        public bool UserIsCreator { get; set; }
        public bool IsOutllokRulesExecuted { get; set; }
        public ItemState CurrentItemState { get; set; }
        public ItemFailReason FailReason { get; set; }

        /// <summary>
        /// Data an item manager keeps with the item between its calls.
        /// </summary>
        public object SpecialData { get; set; }
        #endregion

        #region Content
        /// <summary>
        /// The file that holds the item's content.
        /// </summary>
        public string FileName { get; private set; }

        /// <summary>
        /// Creates an empty content file in the given temp folder.
        /// </summary>
        public void CreateInternalBuffer(string tempPath)
        {
            Clean();
            Directory.CreateDirectory(tempPath);
            FileName = Path.Combine(tempPath, Guid.NewGuid().ToString("N") + ".tmp");
            File.Create(FileName).Dispose();
        }

        /// <summary>
        /// Opens the content file for reading from its start.
        /// </summary>
        public void OpenWithFile(string fileName)
        {
            ResetReading();
            FileName = fileName;
            m_stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        }

        /// <summary>
        /// Closes the content opened for reading, so the file can be written again.
        /// </summary>
        public void ResetReading()
        {
            if (m_stream != null)
            {
                m_stream.Dispose();
                m_stream = null;
            }
        }

        /// <summary>
        /// Closes and deletes the content file.
        /// </summary>
        public void Clean()
        {
            ResetReading();
            if (FileName != null && File.Exists(FileName))
            {
                File.Delete(FileName);
            }
            FileName = null;
        }

        public void Dispose()
        {
            Clean();
        }
        #endregion
    }
}
