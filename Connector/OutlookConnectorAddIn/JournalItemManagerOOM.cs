/*
 * Copies Outlook journal entries to and from XML files for sync. GetItem reads an Outlook journal
 * item and writes its attachments, body, categories, dates, company, type, sensitivity and subject
 * into an ApplicationData document saved at the item's FileName. AddItem goes the other way: it
 * opens the item named by the EntryID, or creates a new one in the active folder, then has
 * AddJournal load that file and overwrite the item's fields. Each public method wraps the Outlook
 * object in an OutlookItem that is disposed in a finally block, and exceptions are logged and
 * turned into a false result.
 */
using System;
using System.Xml;
using Zaltavex.GarviTra.Parsers;
using Zaltavex.GarviTra.Protocols;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorAddIn.Tools;
using Zaltavex.OutlookConnectorObjects.Objects;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn {
    /// <summary>
    /// Journal entries have no flags and need no special display, so the flag and display overrides
    /// are fixed stubs, and only loading, saving and the checksum do real work.
    /// </summary>
    public class JournalItemManagerOOM : GenericItemManagerOOM {
        #region Constructors + C/D

        public JournalItemManagerOOM() { }

        #endregion Constructors + C/D

        #region Non Static methods

        /// <summary>
        /// Returns false when no target folder can be chosen. Otherwise it returns AddJournal's
        /// result, which stays false if any step throws.
        /// </summary>
        public override bool AddItem(Item item) {
            bool bResult = false;
            Outlook.Folder outlookFolder = this.SetActiveFolder(item);
            if (outlookFolder == null) {
                return false;
            }
            OutlookItem outlookItem = null;
            // With an EntryID the existing item is overwritten in place, and UpdateItemFeaturesOOM
            // is told the item already existed (true).
            if (!string.IsNullOrEmpty(item.EntryID)) {
                try {
                    outlookItem = new OutlookItem(item.EntryID);
                    bResult = this.AddJournal(item.FileName, outlookItem, false);
                    if (bResult) {
                        this.UpdateItemFeaturesOOM(item, outlookItem, true);
                    }
                }
                catch (Exception ex) {
                    Logger.Instance.WriteException("JournalItem Manager - AddItem", ex);
                }
                finally {
                    if (outlookItem != null) {
                        outlookItem.Dispose();
                    }
                }
            }
            else {
                Outlook.JournalItem newJournalItem = null;
                try {
                    // A new item is created in the folder found above and saved once before its
                    // wrapper is built. AddJournal then fills in the fields and saves it again.
                    newJournalItem = (Outlook.JournalItem)outlookFolder.Items.Add(Outlook.OlItemType.olJournalItem);
                    newJournalItem.Save();
                    outlookItem = new OutlookItem(newJournalItem);
                    bResult = this.AddJournal(item.FileName, outlookItem, true);
                    if (bResult) {
                        this.UpdateItemFeaturesOOM(item, outlookItem, false);
                    }
                }
                catch (Exception ex) {
                    Logger.Instance.WriteException("JournalItem Manager - AddItem2", ex);
                }
                finally {
                    // The raw COM reference is released here as well as disposing the wrapper
                    // built from it.
                    if (newJournalItem != null && System.Runtime.InteropServices.Marshal.IsComObject(newJournalItem)) {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(newJournalItem);
                        newJournalItem = null;
                    }
                    if (outlookItem != null) {
                        outlookItem.Dispose();
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// EntryID is copied onto the item even when it is empty, and then the method just returns
        /// false.
        /// </summary>
        public override bool GetItem(string entryID, Item item) {
            bool result = false;
            OutlookItem outlookItem = null;
            item.EntryID = entryID;
            if (!string.IsNullOrEmpty(entryID)) {
                try {
                    outlookItem = new OutlookItem(item.EntryID);
                    item.FullyDownloaded = true;
                    var o_doc = new XmlDocument();
                    XmlElement ele1 = o_doc.CreateElement("ApplicationData");
                    o_doc.AppendChild(ele1);
                    // The element name, its text and the namespace value are written exactly as
                    // given here. The reading side in AddJournal has no case for this element.
                    XmlElement tn = this.AddXmlTextElement(o_doc, ele1, "Jamie", "Outlook");
                    tn.SetAttribute("xmlns", "Journal:");
                    // Attachments are written before Body so they come first in the output
                    // document.
                    this.GetAttachments(outlookItem.Attachments, o_doc, ele1, false);

                    XmlElement XMLBodyElement = o_doc.CreateElement("Body");
                    ele1.AppendChild(XMLBodyElement);
                    this.AddXmlTextElement(o_doc, XMLBodyElement, "Data", outlookItem.GetHTMLBody());
                    this.AddXmlTextElement(o_doc, XMLBodyElement, "Type", "2");
                    this.CategoriesExport(o_doc, ele1, outlookItem.Categories);
                    // Outlook dates are mapped from the alternative calendar, moved to UTC and
                    // formatted as Zulu strings. AddJournal reverses this by converting back and
                    // calling ToLocalTime.
                    this.AddXmlTextElement(o_doc, ele1, "End", ProtocolUtils.GetVersitDateZulu(CalendarConvert.ConvertFromAlternativeCalendar(((Outlook.JournalItem)outlookItem.OOMItem).End).ToUniversalTime()));
                    this.AddXmlTextElement(o_doc, ele1, "OutlookCompany", ((Outlook.JournalItem)outlookItem.OOMItem).Companies);
                    this.AddXmlTextElement(o_doc, ele1, "OutlookType", ((Outlook.JournalItem)outlookItem.OOMItem).Type);
                    // Sensitivity is stored as its numeric enum value, so AddJournal can read it
                    // back with Convert.ToInt32.
                    this.AddXmlTextElement(o_doc, ele1, "Sensitivity", Convert.ToString(((Outlook.JournalItem)outlookItem.OOMItem).Sensitivity));
                    this.AddXmlTextElement(o_doc, ele1, "Start", ProtocolUtils.GetVersitDateZulu(CalendarConvert.ConvertFromAlternativeCalendar(((Outlook.JournalItem)outlookItem.OOMItem).Start).ToUniversalTime()));
                    this.AddXmlTextElement(o_doc, ele1, "Subject", outlookItem.Subject);

                    o_doc.Save(item.FileName);
                    // result is set before the database timestamp and feature updates. If either
                    // of those throws, the catch sets it back to false even though the file has
                    // already been saved.
                    result = true;
                    RootObjectsManagerOOM.Instance.Database.UpdateItemLastModificationTime(item, outlookItem.LastModificationTime);
                    UpdateItemFeaturesOOM(item, outlookItem, (!string.IsNullOrEmpty(item.EntryID)));
                }
                catch (Exception ex) {
                    Logger.Instance.WriteException("JournalItem Manager - GetItem", ex);
                    result = false;
                }
                finally {
                    if (outlookItem != null && outlookItem.OOMItem != null) {
                        outlookItem.Dispose();
                    }
                }
            }
            else {
                result = false;
            }

            return result;
        }

        public override bool DisplayItemFlags(Item mailItem, object oItem) {
            return true;
        }

        public override bool DisplayItem(Item mailItem, object oItem) {
            return true;
        }

        /// <summary>
        /// The checksum is the last-modification time in ticks written as a decimal string. For
        /// example, a time of 638000000000000000 ticks gives "638000000000000000", so any save that
        /// changes LastModificationTime changes the checksum.
        /// </summary>
        public override string GetItemChecksum(OutlookItem oItem) {
            return Convert.ToString(oItem.LastModificationTime.Ticks);
        }

        public override Int64 GetItemFlag(OutlookItem oItem) {
            return 0;
        }

        public override bool ChangeItemFlag(Item mailItem) {
            return true;
        }

        /// <summary>
        /// The update flag is not read inside this method. Both the new-item and the existing-item
        /// paths get the same handling.
        /// </summary>
        private bool AddJournal(string journalFilename, OutlookItem outlookJournal, bool update) {
            bool result = false;
            try {
                var _xmlJournal = new XmlDocument();
                _xmlJournal.Load(journalFilename);

                // Attachments are removed one at a time at index 1 until none remain, so the
                // file's attachments replace the old ones instead of being added to them.
                while (this.CountAttachments(outlookJournal.Attachments) > 0)
                {
                    outlookJournal.Attachments.Remove(1);
                }
                // Categories are cleared first, so a file with no Categories element leaves the
                // item with no categories.
                outlookJournal.Categories = "";
                // Only the children of the document's first node are scanned. Elements with no
                // child node are skipped, so an empty element leaves the current value unchanged.
                foreach (XmlNode o_nInfo in _xmlJournal.FirstChild.ChildNodes) {
                    if (o_nInfo.FirstChild != null) {
                        // The switch uses the part of the name after the colon, so
                        // AirSyncBase:Body and an unprefixed Body both reach the Body case.
                        // Unknown names fall to default and are ignored.
                        switch (Conversions.StrIndex(o_nInfo.Name, ':', 1)) {
                            case "Attachments":
                                if (!this.AddAttachments(o_nInfo, outlookJournal)) {
                                    // A failed attachment or body import returns false at once,
                                    // and the item is never saved.
                                    return (false);
                                }

                                break;
                            case "Body":
                                if (o_nInfo.Name == "AirSyncBase:Body") {
                                    if (!this.AddBody(o_nInfo, outlookJournal)) {
                                        return (false);
                                    }
                                }
                                else {
                                    outlookJournal.Body = o_nInfo.FirstChild.Value;
                                }

                                break;
                            case "Categories":
                                outlookJournal.Categories = GenericItemManagerOOM.CategoriesImport(o_nInfo);
                                break;
                            case "End":
                                DateTime dtEnd = DateConvert(o_nInfo.FirstChild.Value);
                                ((Outlook.JournalItem)outlookJournal.OOMItem).End = CalendarConvert.ConvertToAlternativeCalendar(dtEnd).ToLocalTime();
                                break;
                            case "OutlookCompany":
                                ((Outlook.JournalItem)outlookJournal.OOMItem).Companies = o_nInfo.FirstChild.Value;
                                break;
                            case "OutlookType":
                                ((Outlook.JournalItem)outlookJournal.OOMItem).Type = o_nInfo.FirstChild.Value;
                                break;
                            case "Sensitivity":
                                ((Outlook.JournalItem)outlookJournal.OOMItem).Sensitivity = (Outlook.OlSensitivity)Convert.ToInt32(o_nInfo.FirstChild.Value);
                                break;
                            case "Start":
                                DateTime dtStart = DateConvert(o_nInfo.FirstChild.Value);
                                ((Outlook.JournalItem)outlookJournal.OOMItem).Start = CalendarConvert.ConvertToAlternativeCalendar(dtStart).ToLocalTime();
                                break;
                            case "Subject":
                                outlookJournal.Subject = o_nInfo.FirstChild.Value;
                                break;
                            default:
                                break;
                        }
                    }
                }
                // The item is saved only after every element has been applied, so one save covers
                // all the changes.
                outlookJournal.Save();
                result = true;
            }
            catch (Exception ex) {
                // Only the exception message is logged here, not the full exception that the
                // public methods record.
                Logger.Instance.WriteLog(" journalitemmanager Exception" + ex.Message);
            }
            return result;
        }

        #endregion Non Static methods
    }
}
