/*
 * Moves Outlook sticky notes between Outlook and XML files: AddItem reads a note file and writes
 * it into Outlook, GetItem writes an existing note back out as XML, and GetItemChecksum hashes the
 * note's text so changes can be detected. AddItem either updates the note found by the item's
 * EntryID or creates an IPM.StickyNote in the folder returned by SetActiveFolder. Both paths fill
 * the fields through AddNote and, on success, call UpdateItemFeaturesOOM. The flag and display
 * overrides return constants. COM and ZaltaVex objects opened by a method are released in its
 * finally blocks.
 */
using Zaltavex.OutlookConnectorObjects;
using Zaltavex.OutlookConnectorObjects.Objects;

using System;
using System.Text;
using System.Xml;

namespace Zaltavex.OutlookConnectorAddIn
{
    public class NoteItemManagerOOM : GenericItemManagerOOM
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public NoteItemManagerOOM()
        {

        }
        /// <summary>
        /// Add note to the MS Outlook.
        /// </summary>
        /// <param name="item">Mail xml item definition</param>
        public override bool AddItem(Item item)
        {
            // Stays false unless AddNote reports success; exceptions are logged rather than
            // rethrown, so callers only ever see false.
            bool resultcode = false;
            ZaltaVex.Item zaltaVexItem = null;
            ZaltaVex.Folder zaltaVexFolder = null;
            OutlookItem oItem = null;
            // A non-empty EntryID means the note already exists and is updated in place; an empty
            // one falls through to creating a new note in the active folder.
            if (!string.IsNullOrEmpty(item.EntryID))
            {
                try
                {
                    zaltaVexItem = ZaltaVex.Session.GetItemByEntryID(item.EntryID);
                    // AddNote loads item.FileName and overwrites the fields of the note that was
                    // looked up.
                    resultcode = AddNote(item, zaltaVexItem, false);
                    oItem = new OutlookItem(item.EntryID);
                    if (resultcode)
                    {
                        oItem = new OutlookItem(item.EntryID);
                        UpdateItemFeaturesOOM(item, oItem, true);
                    }
                }
                catch (Exception e)
                {
                    GarviTra.Log.Logger.Instance.WriteException("NoteItem Manager - AddItem", e);
                }
                finally
                {
                    // The looked-up item is released on success and on failure; the null check
                    // covers a lookup that threw before assigning it.
                    if (zaltaVexItem != null)
                    {
                        zaltaVexItem.Release();
                        zaltaVexItem = null;
                    }
                    if (oItem != null && oItem.OOMItem != null)
                    {
                        oItem.Dispose();
                        oItem = null;
                    }
                }
                return resultcode;
            }
            Microsoft.Office.Interop.Outlook.Folder mapifolder;
            // Without an active folder nothing is created, and the method returns false before any
            // ZaltaVex object is opened.
            if ((mapifolder = this.SetActiveFolder(item)) == null)
                return false;
            zaltaVexFolder = ZaltaVex.Session.GetFolderByEntryID(mapifolder.EntryID);
            try
            {
                // The message class string makes the new item a sticky note. If the result is not
                // a ZaltaVex.Item, the as cast yields null; AddNote then throws inside its own try
                // and returns false.
                zaltaVexItem = zaltaVexFolder.CreateItem("IPM.StickyNote") as ZaltaVex.Item;
                resultcode = AddNote(item, zaltaVexItem, true);
                if (resultcode)
                {

                    // The wrapper is opened by the new item's EntryID before zaltaVexItem is
                    // released, since that EntryID is read from zaltaVexItem.
                    oItem = new OutlookItem(zaltaVexItem.EntryID);
                    zaltaVexItem.Release();
                    zaltaVexItem = null;
                    UpdateItemFeaturesOOM(item, oItem, false);
                }
            }
            catch (Exception e)
            {
                GarviTra.Log.Logger.Instance.WriteException("NoteItem Manager - AddItem 2", e);
            }
            finally
            {
                // The folder objects are released here whether or not the note was created.
                if (mapifolder != null && System.Runtime.InteropServices.Marshal.IsComObject(mapifolder))
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(mapifolder);
                    mapifolder = null;
                }
                if (oItem != null && oItem.OOMItem != null)
                {
                    oItem.Dispose();
                    oItem = null;
                }
                if (zaltaVexFolder != null)
                {
                    zaltaVexFolder.Release();
                    zaltaVexFolder = null;
                }

            }
            return resultcode;
        }

        /// <summary>
        /// Get note from MS Outlook.
        /// </summary>
        /// <param name="entryID">MAPI address of item.</param>
        /// <param name="item">Mail xml item definition</param>
        /// <returns>Returns if note was loaded.</returns>
        public override bool GetItem(string entryID, Item item)
        {
            OutlookItem oItem = null;
            item.EntryID = entryID;

            // An empty EntryID, or one the OutlookItem wrapper cannot open, returns false before
            // anything is written.
            if (!string.IsNullOrEmpty(entryID))
            {
                try
                {
                    oItem = new OutlookItem(item.EntryID);
                }
                catch (Exception e)
                {
                    GarviTra.Log.Logger.Instance.WriteException("NoteItem Manager - GetItem", e);
                    return false;
                }
            }
            else
                return false;

            // FullyDownloaded is set before the XML is built, so it stays true even if a later
            // step throws.
            item.FullyDownloaded = true;
            UpdateItemFeaturesOOM(item, oItem, !string.IsNullOrEmpty(item.EntryID));

            // The document is rooted at ApplicationData, and its Alex child carries the namespace
            // attribute Notes:.
            XmlDocument doc = new XmlDocument();
            XmlElement el, new_el;
            el = doc.CreateElement("ApplicationData");
            doc.AppendChild(el);

            new_el = AddXmlTextElement(doc, el, "Alex", "Outlook");
            new_el.SetAttribute("xmlns", "Notes:");

            AddXmlTextElement(doc, el, "Body", oItem.Body);

            // Sensitivity is read as a raw MAPI property, addressed by its proptag URL through the
            // PropertyAccessor, and written in its string form.
            AddXmlTextElement(doc, el, "Sensitivity", ((Microsoft.Office.Interop.Outlook._PropertyAccessor)oItem.PropertyAccessor).GetProperty("http://schemas.microsoft.com/mapi/proptag/0x00360003").ToString());

            AddXmlTextElement(doc, el, "Subject", oItem.Subject);


            CategoriesExport(doc, el, oItem.Categories);

            // XmlDocument.Save overwrites any existing file at item.FileName.
            doc.Save(item.FileName);

            if (oItem.OOMItem != null)
            {
                oItem.Dispose();
                oItem = null;
            }
            return true;
        }

        /// <summary>
        ///     Display item properties window
        /// </summary>
        /// <param name="mailItem">XML definition of WA item</param>
        /// <param name="oItem">MS item</param>
        /// <returns>Return true if the display window is to be opened.</returns>
        public override bool DisplayItemFlags(Item mailItem, object oItem)
        {
            return true;
        }

        /// <summary>
        ///     Display item properties window
        /// </summary>
        /// <param name="mailItem">XML definition of WA item</param>
        /// <param name="oItem">MS item</param>
        /// <returns>Return true if the display window is to be opened..</returns>
        public override bool DisplayItem(Item mailItem, object oItem)
        {
            return true;
        }

        /// <summary>
        ///     Get item checksum
        /// </summary>
        /// <param name="oItem">Outlook notes item</param>
        /// <returns>Item checksum</returns>
        public override string GetItemChecksum(OutlookItem oItem)
        {
            // Body, Subject and Categories are concatenated and hashed, so editing any of them
            // changes the checksum, while changes to other fields do not.
            StringBuilder buffer = new StringBuilder();
            buffer.Append(oItem.Body);
            buffer.Append(oItem.Subject);
            buffer.Append(oItem.Categories);
            return GarviTra.Parsers.Conversions.EncryptMd5(buffer.ToString());
        }

        /// <summary>
        /// Notes carry no flags here: the flag is always 0, and ChangeItemFlag reports success
        /// without changing anything.
        /// </summary>
        public override long GetItemFlag(OutlookItem oItem)
        {
            return 0;
        }

        public override bool ChangeItemFlag(Item mailItem)
        {
            return true;
        }


        /// <summary>
        /// Reads the XML at item.FileName and copies the recognised children of the root element
        /// onto oNote, which is either an existing note or a freshly created one.
        /// </summary>
        private bool AddNote(Item item, ZaltaVex.Item oNote, bool update)
        {
            bool result = false;

            string fileName = item.FileName;

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fileName);
                // Categories are cleared first, so a file without a Categories element leaves the
                // note uncategorised instead of keeping its old categories.
                oNote.Categories = "";

                foreach (XmlNode node in doc.FirstChild.ChildNodes)
                {
                    // Elements with no child node, such as empty ones, are skipped and their
                    // fields keep the note's current values; unrecognised names are ignored.
                    if (node.FirstChild != null)
                    {
                        switch (node.Name)
                        {
                            case "Body":
                                oNote.Body = node.FirstChild.Value;
                                break;
                            case "Categories":
                                oNote.Categories = CategoriesImport(node);
                                break;
                            case "Sensitivity":
                                // Convert.ToInt32 and Convert.ToDateTime throw on malformed text,
                                // and the catch below turns that into a false result.
                                oNote.Sensitivity = Convert.ToInt32(node.FirstChild.Value);
                                break;
                            case "Subject":
                                oNote.Subject = node.FirstChild.Value;
                                break;
                            case "Created":
                                oNote.CreationTime = Convert.ToDateTime(node.FirstChild.Value);
                                break;
                        }
                    }
                }
                oNote.Save();
                // After the first save, the subject is prepended to the body and the note is saved
                // again; for example, Subject "Call" and Body "at 5" become "Call\r\nat 5".
                oNote.Body  = oNote.Subject + "\r\n" + oNote.Body;
                oNote.Save();

                result = true;
            }
            catch (Exception e)
            {
                // Only the exception message is logged, and the method returns false.
                GarviTra.Log.Logger.Instance.WriteLog(" Noteitemmanager Exception" + e.Message);
            }

            return result;
        }



    }
}
