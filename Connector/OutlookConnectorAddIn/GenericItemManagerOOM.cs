using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Other;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// The base of the item managers: moves one synchronized item between Outlook and the file
    /// ItemSync exchanges with the server. On its own it handles mail, whose file is MIME: AddItem
    /// opens or creates the mail and DisplayItem fills it. The other managers override the
    /// conversions and use the XML helpers here (attachments, categories, body, dates).
    /// </summary>
    public abstract class GenericItemManagerOOM
    {
        private const string PR_ATTACHMENT_HIDDEN = "http://schemas.microsoft.com/mapi/proptag/0x7FFE000B";

        private static readonly string[] m_dateFormats =
        {
            "yyyyMMdd\\THHmmss\\Z", "yyyyMMdd\\THHmmss", "yyyy-MM-dd\\THH:mm:ss.fff\\Z", "yyyy-MM-dd\\THH:mm:ss\\Z",
            "yyyy-MM-dd\\THH:mm:ss.fff", "yyyy-MM-dd\\THH:mm:ss", "yyyyMMdd"
        };

        protected ILoader m_loader;
        protected Outlook.Application m_application;

        protected GenericItemManagerOOM()
        {
            m_loader = RootObjectsManagerOOM.Instance.Loader;
            m_application = RootObjectsManagerOOM.Instance.Application;
        }

        #region Item access

        /// <summary>
        /// Mail: opens the item the EntryID names, or creates a mail in the item's folder and
        /// records its EntryID, then has DisplayItem fill it from the item's file. A new mail that
        /// could not be filled is deleted again.
        /// </summary>
        public virtual bool AddItem(Item item)
        {
            Outlook.Folder folder = SetActiveFolder(item);
            if (folder == null)
            {
                return false;
            }
            object oItem = null;
            bool created = false;
            bool result = false;
            try
            {
                if (!string.IsNullOrEmpty(item.EntryID))
                {
                    oItem = RootObjectsManagerOOM.Instance.ItemManager.GetItemFromID(item.EntryID);
                }
                if (oItem == null)
                {
                    var mail = (Outlook.MailItem)folder.Items.Add(Outlook.OlItemType.olMailItem);
                    mail.Save();
                    item.EntryID = mail.EntryID;
                    oItem = mail;
                    created = true;
                }
                result = DisplayItem(item, oItem);
                if (!result && created)
                {
                    ((Outlook.MailItem)oItem).Delete();
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("GenericItemManager - AddItem", e);
                result = false;
            }
            return result;
        }

        public abstract bool GetItem(string entryID, Item item);

        public abstract bool DisplayItem(Item mailItem, object oItem);

        public abstract bool DisplayItemFlags(Item mailItem, object oItem);

        public virtual bool DisplayItemAttendees(Item mailItem)
        {
            return true;
        }

        public abstract string GetItemChecksum(OutlookItem oItem);

        public abstract long GetItemFlag(OutlookItem oItem);

        public abstract bool ChangeItemFlag(Item mailItem);

        /// <summary>
        /// Deletes the item from Outlook; an item that is already gone counts as deleted.
        /// </summary>
        public virtual bool DeleteItem(Item item)
        {
            if (string.IsNullOrEmpty(item.EntryID))
            {
                return true;
            }
            try
            {
                using (var oItem = new OutlookItem(item.EntryID))
                {
                    if (oItem.OOMItem != null)
                    {
                        oItem.Delete();
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("GenericItemManager - DeleteItem", e);
                return false;
            }
        }

        /// <summary>
        /// Deletes the item through the MAPI wrapper, with no Outlook object model in between.
        /// </summary>
        public virtual bool DeleteItemMAPI(string entryId)
        {
            ZaltaVex.Item mapiItem = null;
            try
            {
                mapiItem = ZaltaVex.Session.GetItemByEntryID(entryId);
                if (mapiItem == null)
                {
                    return false;
                }
                mapiItem.Remove();
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("GenericItemManager - DeleteItemMAPI", e);
                return false;
            }
            finally
            {
                if (mapiItem != null)
                {
                    mapiItem.Release();
                }
            }
        }

        public virtual bool MoveItem(string entryId, string folderEntryId)
        {
            try
            {
                using (var oItem = new OutlookItem(entryId))
                {
                    var folder = RootObjectsManagerOOM.Instance.Session.GetFolderFromID(folderEntryId, Type.Missing) as Outlook.Folder;
                    if (oItem.OOMItem == null || folder == null)
                    {
                        return false;
                    }
                    oItem.Move(folder);
                    return true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("GenericItemManager - MoveItem", e);
                return false;
            }
        }

        public virtual void DisplayCustomPropertiesInOutlook(string entryId, Item item)
        {
            SetCustomPropertiesOOM(entryId, item);
        }

        public void SetCustomPropertiesOOM(string entryId, Item item)
        {
            using (var oItem = new OutlookItem(entryId))
            {
                if (oItem.OOMItem != null)
                {
                    SetCustomPropertiesOOM(oItem, item);
                }
            }
        }

        /// <summary>
        /// Marks the Outlook item as the connector's: its own EntryID as origEntryId (a copy made
        /// in Outlook keeps the original's) and whether its whole content is there. Each property
        /// is saved with the item.
        /// </summary>
        public void SetCustomPropertiesOOM(OutlookItem oItem, Item item)
        {
            Outlook.UserProperty property = oItem.UserProperties.Add("origEntryId", Outlook.OlUserPropertyType.olText, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            property.Value = oItem.EntryID;
            oItem.UserProperty = property;
            property = oItem.UserProperties.Add("fullyDownloaded", Outlook.OlUserPropertyType.olYesNo, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
            property.Value = item.FullyDownloaded;
            oItem.UserProperty = property;
        }

        /// <summary>
        /// Copies what the database keeps of the Outlook item onto the item: EntryID, modification
        /// time, size and checksum; a new item (update false) also takes its creation time.
        /// </summary>
        public void UpdateItemFeaturesOOM(Item item, OutlookItem oItem, bool update)
        {
            if (oItem == null || oItem.OOMItem == null)
            {
                return;
            }
            item.EntryID = oItem.EntryID;
            item.LastModificationTime = oItem.LastModificationTime;
            item.ContentSize = oItem.Size;
            item.ContentHash = GetItemChecksum(oItem);
            if (!update)
            {
                item.CreateTime = oItem.CreationTime;
            }
        }

        /// <summary>
        /// The Outlook folder of the item's parent folder, or null when Outlook lacks it.
        /// </summary>
        protected Outlook.Folder SetActiveFolder(Item item)
        {
            try
            {
                return RootObjectsManagerOOM.Instance.Session.GetFolderFromID(item.ParentFolder.OutlookId, Type.Missing) as Outlook.Folder;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("No Outlook folder for {0}: {1}", item.ParentFolder.FullPath, e.Message));
                return null;
            }
        }

        #endregion

        #region XML helpers

        /// <summary>
        /// Appends an element holding the text (none for null) and returns it.
        /// </summary>
        protected XmlElement AddXmlTextElement(XmlDocument doc, XmlElement parent, string name, string value)
        {
            XmlElement element = doc.CreateElement(name);
            if (!string.IsNullOrEmpty(value))
            {
                element.AppendChild(doc.CreateTextNode(value));
            }
            parent.AppendChild(element);
            return element;
        }

        protected static XmlNode FindNode(XmlNode node, string name)
        {
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.Name == name)
                {
                    return child;
                }
                XmlNode found = FindNode(child, name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Writes Outlook's category list as Categories/Category elements; nothing when empty.
        /// </summary>
        protected void CategoriesExport(XmlDocument doc, XmlElement parent, string categories)
        {
            if (string.IsNullOrEmpty(categories))
            {
                return;
            }
            XmlElement list = doc.CreateElement("Categories");
            foreach (string category in categories.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (category.Trim().Length > 0)
                {
                    AddXmlTextElement(doc, list, "Category", category.Trim());
                }
            }
            parent.AppendChild(list);
        }

        /// <summary>
        /// Reads a Categories element (its Category children, whatever their prefix) back into
        /// Outlook's comma separated form.
        /// </summary>
        public static string CategoriesImport(XmlNode node)
        {
            var names = new List<string>();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element && child.InnerText.Trim().Length > 0)
                {
                    names.Add(child.InnerText.Trim());
                }
            }
            return names.Count > 0 ? string.Join(", ", names) : node.InnerText.Trim();
        }

        /// <summary>
        /// Reads the server's date forms (basic or extended ISO 8601). A trailing Z gives a UTC
        /// time; a time without zone is taken as UTC when asked, else left unspecified.
        /// </summary>
        public static DateTime DateConvert(string date, bool utc = false)
        {
            date = date.Trim();
            if (date.EndsWith("Z"))
            {
                return DateTime.ParseExact(date, m_dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            }
            DateTime parsed = DateTime.ParseExact(date, m_dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return DateTime.SpecifyKind(parsed, utc ? DateTimeKind.Utc : DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Sets the body from a Body element: Type 2 is HTML, anything else plain text; a missing
        /// Data clears it.
        /// </summary>
        protected bool AddBody(XmlNode bodyNode, OutlookItem oItem)
        {
            string data = string.Empty;
            string type = string.Empty;
            foreach (XmlNode node in bodyNode.ChildNodes)
            {
                switch (node.LocalName)
                {
                    case "Data":
                        data = node.InnerText;
                        break;
                    case "Type":
                        type = node.InnerText;
                        break;
                }
            }
            try
            {
                if (type == "2")
                {
                    oItem.SetHTML(data);
                }
                else
                {
                    oItem.Body = data;
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("GenericItemManager - AddBody", e);
                return false;
            }
        }

        #endregion

        #region Attachments

        protected int CountAttachments(Outlook.Attachments attachments)
        {
            return attachments == null ? 0 : attachments.Count;
        }

        protected int CountVisibleAttachments(Outlook.Attachments attachments)
        {
            int count = 0;
            for (int i = 1; i <= CountAttachments(attachments); i++)
            {
                if (!IsHidden(attachments[i]))
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Writes each attachment as Attachments/Attachment with its DisplayName and its content in
        /// base64 as Data. Hidden attachments (such as a contact's picture) only when asked.
        /// </summary>
        protected void GetAttachments(Outlook.Attachments attachments, XmlDocument doc, XmlElement parent, bool includeHidden)
        {
            XmlElement list = null;
            for (int i = 1; i <= CountAttachments(attachments); i++)
            {
                Outlook.Attachment attachment = attachments[i];
                if (!includeHidden && IsHidden(attachment))
                {
                    continue;
                }
                if (list == null)
                {
                    list = doc.CreateElement("Attachments");
                    parent.AppendChild(list);
                }
                string tempFile = CustomPath.GetTempFileName(ConnectorSettings.Instance.ApplicationTempPath);
                try
                {
                    attachment.SaveAsFile(tempFile);
                    XmlElement element = doc.CreateElement("Attachment");
                    list.AppendChild(element);
                    AddXmlTextElement(doc, element, "DisplayName", attachment.FileName);
                    AddXmlTextElement(doc, element, "Data", QuickFile.LoadFileToBase64String(tempFile));
                }
                finally
                {
                    File.Delete(tempFile);
                }
            }
        }

        /// <summary>
        /// Adds the attachments an Attachments element holds to the item.
        /// </summary>
        protected bool AddAttachments(XmlNode attachmentsNode, OutlookItem oItem)
        {
            var attachments = new AttachmentsInfo(attachmentsNode);
            try
            {
                if (!attachments.Parse())
                {
                    return false;
                }
                foreach (AttachmentInfo attachment in attachments.Attachments)
                {
                    oItem.Attachments.Add(attachment.FileName, Outlook.OlAttachmentType.olByValue, oItem.Attachments.Count + 1, attachment.DisplayName);
                }
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("GenericItemManager - AddAttachments", e);
                return false;
            }
            finally
            {
                attachments.Cleanup();
            }
        }

        private static bool IsHidden(Outlook.Attachment attachment)
        {
            try
            {
                return attachment.PropertyAccessor.GetProperty(PR_ATTACHMENT_HIDDEN) is bool hidden && hidden;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion
    }
}
