/*
 * Moves mail items between Outlook, through the Outlook object model and MAPI properties, and the
 * connector's own Item records. On the read side, the message source is exported to the item's
 * file, the Outlook flags are recorded as Item.Flags, and body, recipients and attachments are
 * hashed into a checksum. On the write side, that file is imported and then read state, follow-up
 * flags, reply or forward marks and categories are applied. Flag states move between the two sides
 * as Item.Flags built on throwaway Item objects, and ChangeItemFlagInternal compares server values
 * with the current Outlook values so that only differing properties are set before Save. COM
 * objects fetched along the way are released or disposed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Zaltavex.GarviTra;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn
{
    internal class MailItemManagerOOM : GenericItemManagerOOM
    {
        /// <summary>
        /// Values compared against, and written to, the last-verb property: GetItemFlagInternal
        /// maps 102 and 103 to answered and 104 to forwarded, and AnalyzeFlagChanges writes 102 or
        /// 104.
        /// </summary>
        private static int EXCHIVERB_REPLYTOALL = 103;
        private static int EXCHIVERB_REPLYTOSENDER = 102;
        private static int EXCHIVERB_FORWARD = 104;

        /// <summary>
        /// Bits combined in SetDataMail: 0x100 | 0x200 gives 0x300, which is written when a read
        /// receipt is requested but the connector does not handle receipts.
        /// </summary>
        private static int MSGFLAG_RN_PENDING = 0x00000100;
        private static int MSGFLAG_NRN_PENDING = 0x00000200;

        /// <summary>
        /// Icon index values written by AnalyzeFlagChanges together with the reply-to-sender and
        /// forward verbs.
        /// </summary>
        private static int MSGFLAG_REPLAY = 0x00000105;
        private static int MSGFLAG_FORWARD = 0x00000106;

        public MailItemManagerOOM() : base()
        {
        }

        /// <summary>
        /// A mail new in Outlook is filled by the base, then gets the server's data (read state,
        /// received-by, date, read receipt bits) through SetDataMail.
        /// </summary>
        public override bool AddItem(Item item)
        {
            // Captured before the base call: only an item that arrived without an EntryID goes on
            // to SetDataMail, and the code below then opens it by item.EntryID, so it depends on
            // base.AddItem having set it.
            bool created = string.IsNullOrEmpty(item.EntryID);
            if (!base.AddItem(item))
            {
                return false;
            }
            if (!created)
            {
                return true;
            }
            // Two handles to the same message: the Outlook object-model wrapper, and a ZaltaVex
            // item from the session through which SetDataMail resolves a property id.
            OutlookItem oItem = new OutlookItem(item.EntryID);
            ZaltaVex.Item iItem = ZaltaVex.Session.GetItemByEntryID(item.EntryID);
            try
            {
                bool result = SetDataMail(item, oItem, iItem);
                // Saved even when SetDataMail reports failure, so changes made before the failing
                // step are kept; the result still goes back to the caller.
                oItem.Save();
                return result;
            }
            finally
            {
                // Both handles are released on every path, including exceptions from SetDataMail
                // or Save.
                iItem?.Release();
                oItem.Dispose();
            }
        }

        /// <summary>
        /// Loads an Outlook message into the connector's Item: writes its exported source to
        /// item.FileName, sets create time and flags, and returns true. Returns false when the
        /// message is not found, has no message class (it is then deleted), belongs to one of the
        /// listed configuration or system classes, or when an exception stops the work before
        /// localSuccess is set.
        /// </summary>
        public override bool GetItem(string entryID, Item item)
        {
            bool localSuccess = false;

            OutlookItem mItem = new OutlookItem(entryID);

            if (mItem.OOMItem != null)
            {
                try
                {
                    Logger.Instance.WriteLog("Getting ->" + mItem.MessageClass + " " + mItem.Subject);

                    // A message with no class is deleted from Outlook rather than synchronized.
                    if (string.IsNullOrEmpty(mItem.MessageClass))
                    {
                        mItem.Delete();
                        return false;
                    }

                    // Matched in lower case, so a class such as IPM.Configuration.RssRule lands on
                    // its case; each listed class is skipped with false.
                    switch (mItem.MessageClass.ToLowerInvariant())
                    {
                        case "ipm.configuration.conversationprefs":
                            {
                                return false;
                            }
                        case "ipm.configuration.rssrule":
                            {
                                return false;
                            }
                        case "ipm.configuration.tcprefs":
                            {
                                return false;
                            }
                        case "ipm.configuration.autocomplete":
                            {
                                return false;
                            }
                        case "ipm.microsoft.migrationstatus":
                            {
                                return false;
                            }
                        case "ipm.ruleorganizer":
                            {
                                return false;
                            }
                        case "ipm.message":
                            {
                                return false;
                            }
                        case "ipm.messagemanager":
                            {
                                return false;
                            }
                        default:
                            {
                                // Other IPM.Configuration.* classes not named above are logged and
                                // skipped the same way.
                                if (mItem.MessageClass.ToLowerInvariant().StartsWith("ipm.configuration."))
                                {
                                    Logger.Instance.WriteLog("Configuration message: " + item.EntryID);
                                    localSuccess = false;
                                }
                                else
                                {
                                    try
                                    {
                                        // Set before m_loader writes the custom properties, which
                                        // receive this item; this class's
                                        // DisplayCustomPropertiesInOutlook stores FullyDownloaded
                                        // as a user property.
                                        item.FullyDownloaded = true;

                                        // Custom properties have to be written as discovery of email item
                                        // workflow is complicated
                                        m_loader.DisplayCustomPropertiesInOutlook(mItem.EntryID, item);
                                        //
                                        // compare mItem
                                        //
                                        UpdateItemFeaturesOOM(item, mItem, !string.IsNullOrEmpty(item.EntryID));

                                        // An empty export means no source could be read; the
                                        // message is then deleted, yet localSuccess still becomes
                                        // true below.
                                        string source = MAPIAccess.Export(mItem.OOMItem);

                                        if (string.IsNullOrEmpty(source))
                                        {
                                            mItem.Delete();
                                        }
                                        else
                                        {
                                            try
                                            {
                                                // Only for messages in the default Drafts folder
                                                // whose source lacks a From: header: a From line
                                                // with the account name is put in front and a Data
                                                // line with the received time is appended. A failure
                                                // in this check is logged and the unmodified source
                                                // is still written.
                                                if (((Outlook.MAPIFolder)mItem.Parent).EntryID == ((Outlook.MAPIFolder)FolderManagerOOM.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderDrafts)).EntryID &&
                                                    !source.StartsWith("From:"))
                                                {
                                                    source = string.Format("From: <{0}>\r\n{1}Data: {2}\r\n", RootObjectsManagerOOM.Instance.Account.AccountName, source, mItem.ReceivedTime.ToString());
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                Logger.Instance.WriteException("MailItem Manager - GetItem", e);
                                            }
                                            File.WriteAllText(item.FileName, source);
                                            // ReceivedTime goes through
                                            // CalendarConvert.ConvertFromAlternativeCalendar
                                            // before it becomes the create time.
                                            item.CreateTime = CalendarConvert.ConvertFromAlternativeCalendar(mItem.ReceivedTime);
                                            item.RequestDownload(OutlookConnectorDefs.Enums.ItemPart.NoMessage | OutlookConnectorDefs.Enums.ItemPart.Headers); // just write the flags and HTML headers, the body was downloaded together with headers
                                            // Flags are read from Outlook's properties, in the
                                            // same form GetItemFlag returns.
                                            item.RawFlags = GetItemFlagInternal(mItem);
                                        }

                                        localSuccess = true;
                                    }
                                    catch (Exception e)
                                    {
                                        Logger.Instance.WriteLog(e.Message);
                                    }
                                }
                                break;
                            }
                    }
                }
                catch (Exception e)
                {
                    // Reached only by exceptions outside the inner try, where localSuccess is
                    // still false, because the inner try catches everything after the class
                    // checks.
                    Logger.Instance.WriteLog("Getting2 -> " + item.EntryID + " " + e.Message);
                    return localSuccess;
                }
                finally
                {
                    // Runs on every return inside the try, including the early return false for
                    // skipped classes.
                    if (mItem.OOMItem != null)
                    {
                        mItem.Dispose();
                    }
                }
            }
            return localSuccess;
        }

        /// <summary>
        /// Get MailItem checksum.
        /// The email message checksum is built by content, attachments and exhanged flags.
        /// </summary>
        /// <param name="oItem">outlook item</param>
        /// <returns>checksum</returns>
        public override string GetItemChecksum(OutlookItem oItem)
        {
            Logger.Instance.WriteLog("Getting MailItem checksum");

            StringBuilder builder = new StringBuilder();

            builder.Append(oItem.HTMLBody);

            // Recipients and subject count only for Outbox and Sent items; elsewhere the checksum
            // covers the HTML body and attachments alone.
            if (oItem.FolderType == OutlookConnectorDefs.Enums.DefaultFolderType.Outbox ||
                oItem.FolderType == OutlookConnectorDefs.Enums.DefaultFolderType.Sent)
            {
                builder.Append(((Outlook.MailItem)oItem.OOMItem).To);
                builder.Append(((Outlook.MailItem)oItem.OOMItem).CC);
                builder.Append(((Outlook.MailItem)oItem.OOMItem).BCC);
                builder.Append(((Outlook.MailItem)oItem.OOMItem).Subject);
            }

            Outlook.Attachments aTmts = oItem.Attachments;

            try
            {
                if (aTmts != null)
                {
                    Logger.Instance.WriteLog(string.Format("Found attachments: {0}", aTmts.Count));
                    // Each attachment adds its file name and size, for example report.pdf-2048;
                    // one whose data cannot be read is logged and left out, and the checksum is
                    // still produced.
                    foreach (Outlook.Attachment aTmt in aTmts)
                    {
                        try
                        {
                            builder.Append(string.Format("{0}-{1}", aTmt.FileName, aTmt.Size));
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("[Source item failure] Incorrect attachment - attachment recorded but its data is missing in body: {0}", ex.Message));
                        }
                        finally
                        {
                            // Each attachment COM object is released inside the loop, so none
                            // stays referenced after its iteration.
                            if (aTmt != null && Marshal.IsComObject(aTmt))
                            {
                                Marshal.ReleaseComObject(aTmt);
                            }
                        }
                    }
                }
                else
                {
                    Logger.Instance.WriteLog("There are no attachments");
                }
            }
            finally
            {
                if (aTmts != null && Marshal.IsComObject(aTmts))
                {
                    Marshal.ReleaseComObject(aTmts);
                    aTmts = null;
                }
            }
            // The concatenated text is hashed by Conversions.EncryptMd5, so any change in body,
            // attachment name or size, or sent-item recipients and subject changes the result.
            return Conversions.EncryptMd5(builder.ToString());
        }

        /// <summary>
        /// Pushes the server's flags and tags for an existing message into Outlook. Returns false
        /// when the item has no EntryID, when reading the current Outlook state throws, or when the
        /// chosen write path fails.
        /// </summary>
        public override bool ChangeItemFlag(Item mailItem)
        {
            bool localSuccess = false;

            if (!string.IsNullOrEmpty(mailItem.EntryID))
            {
                try
                {
                    OutlookItem oItem = new OutlookItem(mailItem.EntryID);
                    Logger.Instance.WriteLog(string.Format("Change item flag {0}", oItem.MessageClass));

                    using (oItem)
                    {
                        try
                        {
                            // Current Outlook state, as flags and as a hash of the categories,
                            // both compared later against the server item.
                            Item.Flags currentOutlookFlags = GetItemFlagInternal(oItem);
                            string currentTagsInternal = GetItemTagsInternalOOM(oItem);

                            //check the fateflum forwarded and the answered flag
                            Item dummyItem = new Item(null);
                            // A throwaway Item decodes the raw flags into the IsForwarded and
                            // IsAnswered booleans used for the comparison.
                            dummyItem.RawFlags = currentOutlookFlags;
                            // When forwarded and answered already agree, the flags travel through
                            // m_loader with the Outlook flags stored in SpecialData; otherwise
                            // ChangeItemFlagInternal writes them directly, including the last-verb
                            // and icon-index properties.
                            if (dummyItem.IsForwarded == mailItem.IsForwarded && dummyItem.IsAnswered == mailItem.IsAnswered)
                            {
                                Logger.Instance.WriteLog(string.Format("ITEM_RECOGNITION {0}", oItem.MessageClass));
                                localSuccess = ChangeItemFlag(mailItem, currentOutlookFlags);
                            }
                            else
                            {
                                localSuccess = ChangeItemFlagInternal(oItem, currentOutlookFlags, currentTagsInternal, mailItem);
                            }
                        }
                        catch
                        {
                            // The using block still disposes oItem on this path.
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Instance.WriteException("MailItem Manager - ChangeItemFlag", e);
                }
            }
            return localSuccess;
        }

        /// <summary>
        /// Widens the Item.Flags from GetItemFlagInternal to long through an int cast.
        /// </summary>
        public override long GetItemFlag(OutlookItem oItem)
        {
            Item.Flags readable = GetItemFlagInternal(oItem);

            return (int)readable;
        }

        /// <summary>
        /// Outbox and Sent items go through SetCustomPropertiesOOM; other items found in Outlook
        /// get three user properties: the entry id of the folder from SetActiveFolder, their own
        /// entry id, and whether they are fully downloaded.
        /// </summary>
        public override void DisplayCustomPropertiesInOutlook(string entryId, Item item)
        {
            Logger.Instance.WriteLog(string.Format("Setting custom properties {0}", entryId));
            if (item != null && item.ParentFolder != null &&
                (
                    item.ParentFolder.DefaultFolderType == OutlookConnectorDefs.Enums.DefaultFolderType.Outbox ||
                    item.ParentFolder.DefaultFolderType == OutlookConnectorDefs.Enums.DefaultFolderType.Sent
                ))
            {
                SetCustomPropertiesOOM(entryId, item);
            }
            else
            {
                OutlookItem mItem = new OutlookItem(entryId);
                Outlook.Folder targetFolder = null;
                try
                {
                    if (mItem.OOMItem != null)
                    {
                        // The folder COM object returned here is released in the finally block
                        // below.
                        targetFolder = SetActiveFolder(item);

                        //Get the UserProperties collection.
                        Outlook.UserProperties userProperties = mItem.UserProperties;
                        if (userProperties != null)
                        {
                            Outlook.UserProperty outlookWarpProperty;

                            // origFolderEntryId and origEntryId are stored as text,
                            // fullyDownloaded as a yes/no property.
                            outlookWarpProperty = mItem.UserProperties.Add("origFolderEntryId", Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                            outlookWarpProperty.Value = targetFolder.EntryID;
                            mItem.UserProperty = outlookWarpProperty;

                            outlookWarpProperty = mItem.UserProperties.Add("origEntryId", Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                            outlookWarpProperty.Value = mItem.EntryID;
                            mItem.UserProperty = outlookWarpProperty;

                            outlookWarpProperty = mItem.UserProperties.Add("fullyDownloaded", Outlook.OlUserPropertyType.olYesNo, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                            outlookWarpProperty.Value = item.FullyDownloaded;
                            mItem.UserProperty = outlookWarpProperty;
                        }
                        else
                        {
                            Logger.Instance.WriteLog("Unable to set custom properties");
                        }
                    }
                    else
                    {
                        Logger.Instance.WriteLog("Mail not found, unable to set custom properties");
                    }
                }
                finally
                {
                    if (targetFolder != null && Marshal.IsComObject(targetFolder))
                    {
                        Marshal.ReleaseComObject(targetFolder);
                        targetFolder = null;
                    }
                    if (mItem.OOMItem != null)
                    {
                        mItem.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Applies server flags and tags to an Outlook mail or meeting object. mailItem.SpecialData
        /// must hold the current Outlook flags as Item.Flags, as the private ChangeItemFlag sets
        /// them; read state and tags are written only where they differ from those, while the
        /// follow-up flag is rewritten every time.
        /// </summary>
        public override bool DisplayItemFlags(Item mailItem, object myItem)
        {
            bool localSuccess = false;
            try
            {
                Outlook.MailItem mail = null;
                Outlook.MeetingItem meeting = null;
                OutlookItem dummyItem = null;
                try
                {
                    // Tried as a MailItem first; a failed cast falls back to MeetingItem, and if
                    // that cast fails too, the outer catch logs it and returns false.
                    mail = (Outlook.MailItem)myItem;
                    dummyItem = new OutlookItem(mail);
                }
                catch
                {
                    meeting = (Outlook.MeetingItem)myItem;
                    dummyItem = new OutlookItem(meeting);
                }

                if (dummyItem != null)
                {
                    try
                    {
                        Item.Flags flags = (Item.Flags)mailItem.SpecialData;
                        Item dummyItemAsItem = new Item(null);
                        dummyItemAsItem.RawFlags = flags;
                        // Categories are loaded so that the throwaway Item computes the hash of
                        // Outlook's current tags.
                        dummyItemAsItem.OutlookTags = dummyItem.Categories;

                        // UnRead changes only when the server's seen state differs from the
                        // Outlook one.
                        if (mailItem.IsSeen != dummyItemAsItem.IsSeen)
                        {
                            dummyItem.UnRead = !mailItem.IsSeen;
                        }
                        // Three flag states are written as fixed property sets: not flagged clears
                        // status and icon; flagged but not completed sets marked status with the
                        // red icon; completed sets complete status with no icon.
                        // ChangeItemFlagInternal writes the same sets.
                        if (!mailItem.IsFlagged)
                        {
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003", Outlook.OlFlagStatus.olNoFlag);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003", Outlook.OlFlagIcon.olNoFlagIcon);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E2B0003", 0);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811C000B", false);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003", 0);
                        }
                        else if (!mailItem.IsFlaggedAsCompleted)
                        {
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003", Outlook.OlFlagStatus.olFlagMarked);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003", Outlook.OlFlagIcon.olRedFlagIcon);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E2B0003", 1);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811C000B", false);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003", 0);
                        }
                        else
                        {
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003", Outlook.OlFlagStatus.olFlagComplete); // completed
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003", Outlook.OlFlagIcon.olNoFlagIcon);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E2B0003", 1);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811C000B", true);
                            dummyItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003", 2);
                        }

                        // Tags are applied only when the server's hash differs from the hash of
                        // the current categories.
                        if (mailItem.CreatedTagsHash != dummyItemAsItem.CreatedTagsHash)
                        {
                            // always ADD tags from server in order to avoid tags removal
                            // otherwise deleting a category from a mail in Outlook removes all its other categories
                            foreach (string tag in mailItem.Tags)
                            {
                                CategoryManager.AddCategoryFromServer(tag);
                            }

                            // Categories then take the server's OutlookTags string in full.
                            dummyItem.Categories = mailItem.OutlookTags;
                        }

                        dummyItem.Save();

                        // Copied after Save, so the Item holds Outlook's modification time for
                        // this write.
                        mailItem.LastModificationTime = dummyItem.LastModificationTime;

                        localSuccess = true;
                    }
                    finally
                    {
                        // The interop objects and the wrapper are released even when a property
                        // write throws.
                        if (mail != null && Marshal.IsComObject(mail))
                        {
                            Marshal.ReleaseComObject(mail);
                            mail = null;
                        }
                        if (meeting != null && Marshal.IsComObject(meeting))
                        {
                            Marshal.ReleaseComObject(meeting);
                            meeting = null;
                        }
                        if (dummyItem != null)
                        {
                            dummyItem.Dispose();
                            dummyItem = null;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("DisplayItemFlags", e);
                localSuccess = false;
            }

            return localSuccess;
        }

        /// <summary>
        /// Fills an open Outlook item from the server's file: recipients and attachments are
        /// removed, the file is imported, then flags, features and the no-attachment marker are
        /// applied and the item is closed with save. Returns false for an item without EntryID, a
        /// failed import or an exception during the later steps.
        /// </summary>
        public override bool DisplayItem(Item mailItem, object oItem)
        {
            bool localSuccess = false;

            if (string.IsNullOrEmpty(mailItem.EntryID))
            {
                return localSuccess;
            }

            OutlookItem myItem = new OutlookItem(oItem);

            // Remove all recipients
            for (int i = myItem.Recipients.Count; i > 0; i--)
            {
                // Indexes are 1-based and the loop walks down from Count, so each Remove leaves
                // the remaining lower indexes valid.
                myItem.Recipients[i].Resolve();
                myItem.Recipients.Remove(i);
            }

            // Remove all attachments
            for (int i = myItem.Attachments.Count; i > 0; i--)
            {
                // Same descending walk as for recipients.
                myItem.Attachments.Remove(i);
            }

            // Custom properties are set before the import.
            SetCustomPropertiesOOM(myItem, mailItem);
            if (!MAPIAccess.Import(myItem.OOMItem, mailItem.FileName))
            {
                return false;
            }
            myItem = new OutlookItem(myItem.OOMItem); // re-read: the import changed the item under the cached fields Save writes back

            try
            {
                // With zero flags and an empty tags hash as the baseline, the flag block runs
                // whenever the server's RawFlags are non-zero, and tags are applied whenever their
                // hash is not empty.
                ChangeItemFlagInternal(myItem, 0, "", mailItem);

                UpdateItemFeaturesOOM(mailItem, myItem, true);

                myItem.Save();

                // When no visible attachments remain, a boolean MAPI property is set true before
                // the item is closed with save.
                if (CountVisibleAttachments(myItem.Attachments) == 0)
                {
                    myItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/8514000B", true);
                }
                myItem.Close(Outlook.OlInspectorClose.olSave);

                localSuccess = true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Error DisplayItem: {0}", e.Message));
                return false;
            }
            finally
            {
                if (myItem.OOMItem != null)
                {
                    myItem.Dispose();
                }
            }
            return true;
        }

        #region Getters and Setters

        /// <summary>
        /// Reads three MAPI properties and turns them into Item.Flags through a throwaway Item. The
        /// values start at zero, so if a read throws, the ones not yet read stay 0: for example, a
        /// failure on the first read leaves icon 0 (olNoFlagIcon, so not flagged) and verb 0
        /// (neither answered nor forwarded).
        /// </summary>
        private Item.Flags GetItemFlagInternal(OutlookItem mItem)
        {
            Item dummyItem = new Item(null);

            Logger.Instance.WriteLog(LogLevel.Error, string.Format("Getting internal flags", new object[0]));

            double? completeFlag = 0;
            int? icon = 0;
            int? outlookFlag = 0;

            try
            {
                // The as casts give null when a property holds another type; a null never equals a
                // constant, so the comparisons below come out false, which for the icon makes
                // IsFlagged true.
                completeFlag = mItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81020005") as double?;
                icon = mItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003") as int?;
                outlookFlag = mItem.PropertyAccessor.GetProperty("http://schemas.microsoft.com/mapi/proptag/0x10810003") as int?;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog("GetItemFlag Exception ->" + e.Message + e.StackTrace);
            }

            // For example, a verb of 103 gives IsAnswered true and IsForwarded false, and 104
            // gives the reverse.
            dummyItem.IsAnswered = ((outlookFlag == EXCHIVERB_REPLYTOSENDER) || (outlookFlag == EXCHIVERB_REPLYTOALL));
            dummyItem.IsSeen = !mItem.UnRead;
            dummyItem.IsFlagged = !(icon == (int)Outlook.OlFlagIcon.olNoFlagIcon);
            // Completion is read from a floating-point property and counts only when it equals 1.
            dummyItem.IsFlaggedAsCompleted = (completeFlag == 1);
            dummyItem.IsForwarded = (outlookFlag == EXCHIVERB_FORWARD);

            // RawFlags packs the booleans; the throwaway Item is disposed after the value is
            // taken.
            Item.Flags result = dummyItem.RawFlags;

            dummyItem.Dispose();

            return result;
        }

        /// <summary>
        /// Hashes Outlook's categories through a throwaway Item, treating null categories as the
        /// empty string, so the result compares with the server's CreatedTagsHash the same way in
        /// both cases.
        /// </summary>
        private string GetItemTagsInternalOOM(OutlookItem oItem)
        {
            Item dummyItem = new Item(null);

            Logger.Instance.WriteLog(LogLevel.Error, string.Format("Getting internal tags", new object[0]));

            if (!string.IsNullOrEmpty(oItem.Categories))
            {
                dummyItem.OutlookTags = oItem.Categories;
            }
            else
            {
                dummyItem.OutlookTags = "";
            }

            string result = dummyItem.CreatedTagsHash;

            dummyItem.Dispose();

            return result;
        }

        /// <summary>
        /// Writes server state from item onto oItem where it differs from rawFlags and tagsHash,
        /// the caller's view of the Outlook side. The flag block runs only when the raw flags
        /// differ, and it saves once itself; a second Save follows whenever any step set bChange.
        /// Returns false when there is no message or any step throws, and true otherwise.
        /// </summary>
        private bool ChangeItemFlagInternal(OutlookItem oItem, Item.Flags rawFlags, string tagsHash, Item item)
        {
            bool localSuccess = false;

            if (oItem.OOMItem == null)
            {
                return localSuccess;
            }

            // Change flags
            bool bChange = false;

            try
            {
                if (item.RawFlags != rawFlags)
                {
                    using (Item dummyItem = new Item(null))
                    {
                        dummyItem.RawFlags = rawFlags;

                        // Set Seen flag
                        if (item.IsSeen != dummyItem.IsSeen)
                        {
                            // UnRead is the inverse of the server's seen flag.
                            oItem.UnRead = !item.IsSeen;
                            bChange = true;
                        }

                        // Set Reply/Forward flag
                        int? toVerbExecute;
                        int? toIconIndex;
                        // Only computes the reply or forward properties; they are written after
                        // the follow-up flag below.
                        AnalyzeFlagChanges(item, dummyItem, out toVerbExecute, out toIconIndex);

                        // Set Outlook Flags
                        if ((item.IsFlagged != dummyItem.IsFlagged) || (item.IsFlaggedAsCompleted != dummyItem.IsFlaggedAsCompleted))
                        {
                            if (!item.IsFlagged)
                            {
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003", Outlook.OlFlagStatus.olNoFlag);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003", Outlook.OlFlagIcon.olNoFlagIcon);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E2B0003", 0);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811C000B", false);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003", 0);
                            }
                            else if (!item.IsFlaggedAsCompleted)
                            {
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003", Outlook.OlFlagStatus.olFlagMarked);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003", Outlook.OlFlagIcon.olRedFlagIcon);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E2B0003", 1);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811C000B", false);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003", 0);
                            }
                            else
                            {
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10900003", Outlook.OlFlagStatus.olFlagComplete);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x10950003", Outlook.OlFlagIcon.olNoFlagIcon);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E2B0003", 1);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/811C000B", true);
                                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/id/{00062003-0000-0000-C000-000000000046}/81010003", 2);
                            }

                            bChange = true;
                        }

                        // A null from AnalyzeFlagChanges leaves the property untouched, while 0
                        // clears it.
                        if (toVerbExecute.HasValue)
                        {
                            oItem.SetField(PropTags.PR_LAST_VERB_EXECUTED, toVerbExecute.Value);
                            bChange = true;
                        }

                        if (toIconIndex.HasValue)
                        {
                            oItem.SetField(PropTags.PR_ICON_INDEX, toIconIndex.Value);
                            bChange = true;
                        }

                        // Saved whenever the raw flags differ, even if no single property above
                        // was written, and the modification time is copied from the saved item.
                        oItem.Save();

                        item.LastModificationTime = oItem.LastModificationTime;
                    }
                }

                // Set Tags
                if (item.CreatedTagsHash != tagsHash)
                {
                    // always ADD tags from server in order to avoid tags removal
                    // otherwise deleting a category from a mail in Outlook removes all its other categories
                    foreach (string tag in item.Tags)
                    {
                        CategoryManager.AddCategoryFromServer(tag);
                    }

                    // The full server tag string replaces Outlook's categories after every server
                    // tag has been registered.
                    oItem.Categories = item.OutlookTags;
                    bChange = true;
                }

                if (bChange)
                {
                    // This save also copies Outlook's creation time into item.CreateTime.
                    oItem.Save();

                    item.LastModificationTime = oItem.LastModificationTime;
                    item.CreateTime = oItem.CreationTime;
                }

                // True even when nothing differed and nothing was saved.
                localSuccess = true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("MailItem Manager - ChangeItemFlag", e);
            }

            return localSuccess;
        }

        /// <summary>
        /// Stores the Outlook flags in SpecialData and hands the item to
        /// m_loader.DisplayItemFlagsInOutlook; DisplayItemFlags reads SpecialData back as the
        /// Outlook-side flags. Exceptions are logged and give false.
        /// </summary>
        private bool ChangeItemFlag(Item mailItem, Item.Flags rawFlags)
        {
            bool localSuccess = false;

            try
            {
                mailItem.SpecialData = rawFlags;
                localSuccess = m_loader.DisplayItemFlagsInOutlook(mailItem);
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("ChangeItemFlagOOM", e);
                localSuccess = false;
            }

            return localSuccess;
        }
        #endregion

        /// <summary>
        /// Sets custom data to MAIL ITEM.
        /// </summary>
        private bool SetDataMail(Item item, OutlookItem oItem, ZaltaVex.Item iItem)
        {
            // item.ParentFolder must not be null, as this log line and the share type check both
            // read it.
            Logger.Instance.WriteLog(string.Format("Add mail uid={0} {1}, parent folder type {2}", item.Uid, item.FileName, item.ParentFolder.ShareType));
            oItem.UnRead = !item.IsSeen;

            // Only items in Personal folders get the received-by address set to the configured
            // email; a failed set is logged and the work goes on.
            if (item.ParentFolder.ShareType == OutlookConnectorDefs.Enums.ShareType.Personal)
            {
                bool setResult = oItem.SetField(PropTags.PR_RECEIVED_BY_EMAIL_ADDRESS_W, ConnectorSettings.Instance.Email);
                if (setResult == false)
                {
                    Logger.Instance.WriteLog("Could not Set propery PR_RECEIVED_BY_EMAIL_ADDRESS_W for Mail Item");
                }
            }
            try
            {
                // A caught failure here is the only one that makes SetDataMail return false; other
                // steps either log and continue or let exceptions propagate.
                SetCustomPropertiesOOM(oItem, item);
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog("Could not SetCustomProperties ({0})" + ex.Message);
                return false;
            }
            // Dates up to 1 January 1601, the start of the Windows file time range, are skipped;
            // later ones are converted from local time to UTC before being written.
            if (item.InternalDate > new DateTime(1601, 1, 1))
            {
                oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x00390040", TimeZone.CurrentTimeZone.ToUniversalTime(item.InternalDate));
            }

            try
            {
                // When the connector does not handle read receipts and an unread message asks for
                // one, both pending bits (0x100 | 0x200 = 0x300) are written; failures are logged.
                if (ConnectorSettings.Instance.ReadReceiptHandle == false &&
                        oItem.ReadReceiptRequested == true &&
                        oItem.UnRead == true)
                {
                    int flagRnPendingNrnPending = MSGFLAG_RN_PENDING | MSGFLAG_NRN_PENDING;
                    oItem.PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x0E070003", flagRnPendingNrnPending);
                }
            }
            catch
            {
                Logger.Instance.WriteLog("Could not Set propery MSGFLAG_RN_PENDING | MSGFLAG_NRN_PENDING in Add Mail Item");
            }

            try
            {
                // Zero flags and an empty tags hash as the baseline: the flag block runs whenever
                // the server's RawFlags are non-zero, and tags are applied whenever their hash is
                // not empty. The returned value is not checked.
                ChangeItemFlagInternal(oItem, 0, "", item);
            }
            catch
            {
                Logger.Instance.WriteLog("Could not ChangeItemFlagInternal in Add Mail Item");
            }

            // With no visible attachments, the property id is resolved through the ZaltaVex item,
            // the property is set true, and an extra Save follows.
            if (CountVisibleAttachments(oItem.Attachments) == 0)
            {
                long id = iItem.Property.GetPropertyId("http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/8514000B");
                oItem.SetField(id, true);
                oItem.Save();
            }
            // Items not fully downloaded get a localized placeholder body in place of their
            // content.
            if (!item.FullyDownloaded)
            {
                ((Outlook.MailItem)oItem.OOMItem).Body = Setup.Core.Localizer.Instance.GetText("MESSAGE_NOT_DOWNLOADED_YET", false);
            }

            return true;
        }

        /// <summary>
        /// Decides the reply or forward verb and icon index to write; the outputs stay null when
        /// nothing relevant changed. The forwarded check runs second and overrides the answered
        /// one: if both turn true, the answered branch sets nothing because the item is forwarded,
        /// and the forwarded branch sets verb 104 with MSGFLAG_FORWARD.
        /// </summary>
        private void AnalyzeFlagChanges(Item mailItem, Item dummyItem, out int? lastVerb, out int? iconIndex)
        {
            // Add Answered/Forwarded Message Exchange Property
            lastVerb = null;
            iconIndex = null;

            if (mailItem.IsAnswered != dummyItem.IsAnswered)
            {
                // Answered cleared: verb and icon are reset to 0 only if the item is not
                // forwarded, so a forward mark is kept.
                if (mailItem.IsAnswered == false)
                {
                    if (mailItem.IsForwarded == false)
                    {
                        iconIndex = 0;
                        lastVerb = 0;
                    }
                }
                else
                {
                    // Answered set on a non-forwarded item: verb 102 with MSGFLAG_REPLAY; a
                    // forwarded item keeps its forward mark.
                    if (mailItem.IsForwarded == false)
                    {
                        lastVerb = EXCHIVERB_REPLYTOSENDER;
                        iconIndex = MSGFLAG_REPLAY;
                    }
                }
            }

            // Forwarded cleared resets both to 0; forwarded set writes verb 104 with
            // MSGFLAG_FORWARD.
            if (mailItem.IsForwarded != dummyItem.IsForwarded)
            {
                if (mailItem.IsForwarded == false)
                {
                    lastVerb = 0;
                    iconIndex = 0;
                }
                else
                {
                    lastVerb = EXCHIVERB_FORWARD;
                    iconIndex = MSGFLAG_FORWARD;
                }

            }
        }

        /// <summary>
        /// Runs every enabled receive rule of the default store against the connector's temp folder
        /// over all its messages, and marks the item once any such rule has run.
        /// </summary>
        private void RulesApply(Item item)
        {
            Outlook.Rules rules = RootObjectsManagerOOM.Instance.Session.DefaultStore.GetRules();
            if (rules != null)
            {
                try
                {
                    foreach (Outlook.Rule rule in rules)
                    {
                        if (rule.Enabled && rule.RuleType == Outlook.OlRuleType.olRuleReceive)
                        {
                            rule.Execute(false, RootObjectsManagerOOM.Instance.TempFolder, Type.Missing, Outlook.OlRuleExecuteOption.olRuleExecuteAllMessages);
                            item.IsOutllokRulesExecuted = true;
                        }
                    }
                }
                finally
                {
                    // The rules collection is released in the finally, even if a rule's execution
                    // throws.
                    if (Marshal.IsComObject(rules)) Marshal.ReleaseComObject(rules);
                    rules = null;
                }
            }
        }
    }
}
