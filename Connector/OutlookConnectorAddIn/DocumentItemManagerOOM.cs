/*
 * Moves Outlook document items to and from an XML description file. The file holds name,
 * description, sensitivity, categories, created and a body with the file content, either as base64
 * or as a "webdav" link. AddItem calls ParseFile, which extracts the content into its own
 * temporary directory. It then builds a DocumentItem in the temp folder, fills it with AddFile,
 * moves it into the target folder and calls FileDesc.Clean to remove the directory. GetItem goes
 * the other way and writes the item's fields and first attachment back into the XML file. Items
 * that are not fully downloaded are passed to the mail manager by both AddItem and DisplayItem.
 */
namespace Zaltavex.OutlookConnectorAddIn
{
    using System;
    using Zaltavex.GarviTra.Log;
    using Zaltavex.GarviTra.Other;
    using Zaltavex.OutlookConnectorAddIn.Sessions;
    using Zaltavex.OutlookConnectorCommunication;
    using Zaltavex.OutlookConnectorDefs.Enums;
    using Zaltavex.OutlookConnectorObjects.Objects;
    using Zaltavex.OutlookConnectorStorage;
    using Microsoft.Office.Interop.Outlook;
    using Microsoft.Win32;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Xml;
    using Exception = System.Exception;

    /// <summary>
    /// Item manager for Outlook document items; flag handling is a no-op and the checksum is the
    /// last modification time.
    /// </summary>
    public class DocumentItemManagerOOM : GenericItemManagerOOM
    {
        public DocumentItemManagerOOM()
        {
        }

        public override bool AddItem(Item item)
        {
            var retVal = false;
            Microsoft.Office.Interop.Outlook.Folder folder;
            // A null folder means the item has no target folder, so nothing is created.
            if ((folder = this.SetActiveFolder(item)) == null)
            {
                return false;
            }

            if (!item.FullyDownloaded)
            {
                // Items not yet fully downloaded are handed to the manager for
                // DefaultFolderType.Mail, so this manager only ever builds document items from
                // complete descriptions.
                var retval = RootObjectsManagerOOM.Instance.ItemManager.GetProperManagerOOM(DefaultFolderType.Mail, null).AddItem(item);
                return retval;
            }

            // An item that already has an entry ID is an update, and the old ID is kept so that
            // the previous Outlook item can be deleted once its replacement is in place.
            var isUpdate = !string.IsNullOrEmpty(item.EntryID);
            var entryIdBackup = item.EntryID;
            OutlookItem omailItem = null;
            try
            {
                // New items, and updates without PropertyDownload, are rebuilt from scratch; the
                // else branch instead hands the parsed description to the loader.
                if (!isUpdate || !item.PropertyDownload)
                {
                    var desc = this.ParseFile(item.FileName);
                    // The registry lookup turns the extension into a class suffix; for example, a
                    // ".txt" key whose default value is "txtfile" gives ".txtfile" and so the
                    // class "IPM.Document.txtfile".
                    var messageClass = DetectMessageClass(desc.TempFile);

                    Microsoft.Office.Interop.Outlook.DocumentItem document = null;
                    try
                    {
                        // The item is created in the temp folder and moved to the target only
                        // after AddFile succeeds, so a half-filled document never reaches the
                        // target folder.
                        document = (Microsoft.Office.Interop.Outlook.DocumentItem)RootObjectsManagerOOM.Instance.TempFolder.Items.Add("IPM.Document" + messageClass);
                    }
                    catch
                    {
                        // Falls back to the plain document class if Outlook rejects the class
                        // built from the registry.
                        document = (Microsoft.Office.Interop.Outlook.DocumentItem)RootObjectsManagerOOM.Instance.TempFolder.Items.Add("IPM.Document");
                    }

                    omailItem = new OutlookItem(document);

                    if (desc != null)
                    {
                        retVal = this.AddFile(desc, omailItem);
                        // Clean deletes the whole temporary directory created by ParseFile, which
                        // is safe here because AddFile attached the file by value.
                        desc.Clean();
                    }

                    if (retVal)
                    {
                        omailItem.Move(folder);
                        this.UpdateItemFeaturesOOM(item, omailItem, false);
                        if (isUpdate)
                        {
                            // The old item is deleted only after the new one has been moved, so a
                            // failed rebuild leaves the previous version in place.
                            RootObjectsManagerOOM.Instance.ItemManager.DeleteItem(entryIdBackup);
                        }
                    }
                    else
                    {
                        // On an AddFile failure the partly filled item is removed from the temp
                        // folder.
                        omailItem.Delete();
                    }

                    if (document != null && Marshal.IsComObject(document))
                    {
                        Marshal.ReleaseComObject(document);
                        document = null;
                    }
                }
                else
                {
                    var fileDesc = this.ParseFile(item.FileName);
                    if (fileDesc != null)
                    {
                        fileDesc.MessageClass = DetectMessageClass(fileDesc.TempFile);
                        // The loader receives the FileDesc through SpecialData; DisplayItem reads
                        // it back from there and needs its MessageClass.
                        item.SpecialData = fileDesc;
                        retVal = this.m_loader.DisplayItemInOutlook(item);
                        fileDesc.Clean();
                    }

                    if (retVal)
                    {
                        // The item is reopened by its entry ID after the loader has run so that
                        // custom properties and features can be applied to it.
                        omailItem = new OutlookItem(item.EntryID);
                        if (omailItem.OOMItem != null)
                        {
                            this.SetCustomPropertiesOOM(omailItem, item);
                            this.UpdateItemFeaturesOOM(item, omailItem, true);
                        }

                        if (omailItem.OOMItem != null)
                        {
                            omailItem.Dispose();
                        }
                    }
                    
                    if (retVal)
                    {
                        Thread.Sleep(500);
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in either branch is logged and reported as false.
                Logger.Instance.WriteException(string.Format("File Additem exception"), e);
                retVal = false;
            }

            return retVal;
        }

        public override bool GetItem(string entryID, Item item)
        {
            OutlookItem file = null;
            // The entry ID is stored on the item before it is checked.
            item.EntryID = entryID;

            if (!string.IsNullOrEmpty(entryID))
            {
                try
                {
                    file = new OutlookItem(item.EntryID);
                }
                catch
                {
                    // An entry ID that Outlook cannot open makes the export fail.
                    return false;
                }
            }
            else
            {
                return false;
            }

            item.FullyDownloaded = true;
            item.RequestDownload(ItemPart.Body);

            // Builds a File root whose child elements have the same names that ParseFile reads
            // back; no "created" element is written.
            var document = new XmlDocument();
            var documentNode = document.CreateElement("File");
            document.AppendChild(documentNode);

            // Convert.ToString on the enum gives the member name, for example "olNormal", which
            // ParseFile turns back into a value with Enum.Parse.
            this.AddXmlTextElement(document, documentNode, "sensitivity", Convert.ToString((file.OOMItem as Microsoft.Office.Interop.Outlook.DocumentItem).Sensitivity));
            this.AddXmlTextElement(document, documentNode, "name", file.Subject);
            this.AddXmlTextElement(document, documentNode, "description", file.Body);
            this.AddXmlTextElement(document, documentNode, "categories", file.Categories);

            var attachments = file.Attachments;
            // Only the first attachment is exported; Outlook collections are 1-based, and AddFile
            // attaches the content at position 1.
            if (this.CountAttachments(attachments) > 0)
            {
                var tempFile = CustomPath.GetTempFileName(ConnectorSettings.Instance.ApplicationTempPath);
                attachments[1].SaveAsFile(tempFile);

                var encodedBase64 = QuickFile.LoadFileToBase64String(tempFile);
                File.Delete(tempFile);

                var bodyNode = this.AddXmlTextElement(document, documentNode, "body", encodedBase64);
                // ParseFile treats any enc value other than "webdav" as base64.
                bodyNode.SetAttribute("enc", "base64");
            }

            // The XML is written to item.FileName, the same path that AddItem later parses.
            document.Save(item.FileName);

            // The database keeps Outlook's last modification time, and GetItemChecksum is derived
            // from this same value.
            RootObjectsManagerOOM.Instance.Database.UpdateItemLastModificationTime(item, file.LastModificationTime);

            var attachmentsAttached = !string.IsNullOrEmpty(item.EntryID);
            this.UpdateItemFeaturesOOM(item, file, attachmentsAttached);

            if (attachments != null && Marshal.IsComObject(attachments))
            {
                Marshal.ReleaseComObject(attachments);
                attachments = null;
            }

            if (file != null && Marshal.IsComObject(file))
            {
                Marshal.ReleaseComObject(file);
                file = null;
            }

            return true;
        }

        /// <summary>
        /// Documents carry no flags, so this method, GetItemFlag and ChangeItemFlag report success
        /// or zero without doing anything.
        /// </summary>
        public override bool DisplayItemFlags(Item mailItem, object oItem)
        {
            return true;
        }

        public override bool DisplayItem(Item mailItem, object oItem)
        {
            if (!mailItem.FullyDownloaded)
            {
                return RootObjectsManagerOOM.Instance.ItemManager.GetProperManagerOOM(DefaultFolderType.Mail, null).DisplayItem(mailItem, oItem);
            }

            // The FileDesc is expected in SpecialData, as set by AddItem's update branch; without
            // it there is nothing to display.
            var desc = mailItem.SpecialData as DocumentItemManagerOOM.FileDesc;
            if (desc == null)
            {
                return false;
            }

            // Only a helper MailItem is replaced by a document; any other object type returns
            // false.
            if (oItem is Microsoft.Office.Interop.Outlook.MailItem)
            {
                try
                {
                    var helperItem = (Microsoft.Office.Interop.Outlook.MailItem)oItem;
                    var helperEntryID = helperItem.EntryID;

                    // Unlike AddItem, this path has no fallback to plain "IPM.Document" if the
                    // stored class is rejected, so a failure reaches the catch.
                    var document = (Microsoft.Office.Interop.Outlook.DocumentItem)RootObjectsManagerOOM.Instance.TempFolder.Items.Add("IPM.Document" + desc.MessageClass);
                    var outlookFile = new OutlookItem(document);
                    if (!this.AddFile(desc, outlookFile))
                    {
                        outlookFile.Delete();
                        return false;
                    }
                    var folder = this.SetActiveFolder(mailItem);
                    var parentFolder = RootObjectsManagerOOM.Instance.FolderManagerOOM.GetFolder(folder);
                    // The database record is found by the item's current entry ID in the parent
                    // folder and is then pointed at the new document's entry ID.
                    var dbItem = RootObjectsManagerOOM.Instance.Database.GetItem(parentFolder, mailItem.EntryID);
                    outlookFile.Move(folder);
                    dbItem.EntryID = outlookFile.EntryID;
                    dbItem.FullyDownloaded = mailItem.FullyDownloaded;
                    // FullUpdateItem receives the helper's entry ID together with the updated
                    // record.
                    RootObjectsManagerOOM.Instance.Database.FullUpdateItem(dbItem, helperEntryID);
                    // Once the record refers to the document, the helper mail is deleted and the
                    // new document is selected in the active explorer.
                    helperItem.Delete();
                    var explorer = RootObjectsManagerOOM.Instance.Application.ActiveExplorer();
                    explorer.ClearSelection();
                    explorer.AddToSelection(outlookFile.OOMItem);
                }
                catch
                {
                    return false;
                }
                return true;
            }
            return false;
        }

        public override string GetItemChecksum(OutlookItem oItem)
        {
            // Any save in Outlook changes LastModificationTime, and therefore changes this
            // tick-count checksum.
            return Convert.ToString(oItem.LastModificationTime.Ticks);
        }

        public override long GetItemFlag(OutlookItem oItem)
        {
            return 0;
        }

        public override bool ChangeItemFlag(Item mailItem)
        {
            return true;
        }

        /// <summary>
        /// Returns "." plus the default value of the HKEY_CLASSES_ROOT key for the lower-cased
        /// extension. It returns an empty string when the key or value is missing or when any
        /// exception occurs, such as a null file name.
        /// </summary>
        public static string DetectMessageClass(string fileName)
        {
            var className = string.Empty;
            try
            {
                var fi = new FileInfo(fileName);
                using (var fileAssoc = Registry.ClassesRoot.OpenSubKey(fi.Extension.ToLower()))
                {
                    var friendlyType = fileAssoc?.GetValue(string.Empty);

                    if (friendlyType != null)
                    {
                        className += "." + friendlyType;
                    }
                }
            }
            catch
            {
                className = string.Empty;
            }

            return className;
        }

        /// <summary>
        /// In-memory form of the XML description; Sensitivity holds an OlSensitivity value as an
        /// int, and Created is in local time.
        /// </summary>
        public class FileDesc
        {
            public string TempFile { get; set; }

            public string Name { get; set; }

            public string Description { get; set; }

            public string Categories { get; set; }

            public string MessageClass { get; set; }

            public int Sensitivity { get; set; }

            public DateTime Created { get; set; }

            /// <summary>
            /// Recursively deletes the parent directory of TempFile, so TempFile must live in a
            /// directory that belongs to this description alone, as ParseFile arranges.
            /// </summary>
            public void Clean()
            {
                if (!string.IsNullOrEmpty(this.TempFile))
                {
                    Directory.Delete(Directory.GetParent(this.TempFile).FullName, true);
                }
            }
        }

        /// <summary>
        /// Parse file from xml temp file
        /// </summary>
        private FileDesc ParseFile(string noteFilename)
        {
            var desc = new FileDesc();
            try
            {
                var document = new XmlDocument();
                document.Load(noteFilename);

                // Reads the children of the document's first node, which must be the File element.
                foreach (XmlNode node in document.FirstChild.ChildNodes)
                {
                    // Empty elements are skipped, so their fields keep their defaults; for
                    // example, Created stays at DateTime.MinValue.
                    if (node.FirstChild != null)
                    {
                        switch (node.Name)
                        {
                            case "name":
                                desc.Name = node.FirstChild.Value;
                                break;
                            case "description":
                                desc.Description = node.FirstChild.Value;
                                break;
                            case "body":
                                var isBase64 = node.Attributes.GetNamedItem("enc");
                                var newTempDirectory = QuickFile.GetTempDirectory(ConnectorSettings.Instance.ApplicationTempPath);
                                // The body file is named after desc.Name, so "name" must come
                                // before "body" in the XML, as GetItem writes it. A missing name
                                // makes Path.Combine throw, and ParseFile then returns null.
                                var saveTempFile = GetFilePathInDirectory(newTempDirectory, desc.Name);
                                // With enc="webdav" the text is a URL that is downloaded with the
                                // configured email and password and then moved into the temporary
                                // directory.
                                if (isBase64 != null && isBase64.Value == "webdav")
                                {
                                    var encodedString = node.FirstChild.Value;
                                    var tempFileLocation = WebDownloader.DownloadUrl(encodedString, ConnectorSettings.Instance.Email, ConnectorSettings.Instance.Password);
                                    if (!string.IsNullOrEmpty(tempFileLocation))
                                    {
                                        File.Move(tempFileLocation, saveTempFile);
                                    }
                                    else
                                    {
                                        Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unable to download weblink: {0}", encodedString));
                                        // The failed download is thrown into the catch below, so
                                        // the whole parse returns null.
                                        throw new Exception("Unable to download weblink " + encodedString);
                                    }
                                }
                                else
                                {
                                    QuickFile.SaveBase64StringToFile(node.FirstChild.Value, saveTempFile);
                                }

                                desc.TempFile = saveTempFile;
                                break;
                            case "sensitivity":
                                // Enum.Parse accepts either a member name or a numeric string.
                                desc.Sensitivity = (int)Enum.Parse(typeof(OlSensitivity), node.FirstChild.Value);
                                break;
                            case "categories":
                                desc.Categories = node.FirstChild.Value;
                                break;
                            case "created":
                                desc.Created = DateConvert(node.FirstChild.Value).ToLocalTime();
                                break;
                        }
                    }
                }

                // A description without a body is still returned with a null TempFile; Clean then
                // does nothing, and AddFile fails when it tries to attach.
                if (string.IsNullOrEmpty(desc.TempFile))
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("Destination file is empty, item has no body"));
                }

                return desc;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException(string.Format("Fileitemmanager Exception"), e);
            }

            // Null means the XML could not be loaded or parsed; the exception has already been
            // logged.
            return null;
        }

        private static string GetFilePathInDirectory(string directory, string fileName)
        {
            // The trailing separator stops a sibling such as "C:\t\ab" from passing as a child of
            // "C:\t\a".
            var baseDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseDirectory, fileName));
            // The combined path must stay inside the directory; for example, "..\x.doc" under
            // "C:\t\a" resolves to "C:\t\x.doc" and is rejected, as is any rooted name, which
            // Path.Combine returns unchanged.
            if (!fullPath.StartsWith(baseDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("File name resolves outside the temporary directory: " + fileName);
            }

            return fullPath;
        }

        private bool AddFile(FileDesc desc, OutlookItem outlookFile)
        {
            var retVal = false;
            try
            {
                // Fills a fresh document from the description, and returns false on any failure so
                // that the caller deletes the item.
                Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format("Attempt to write to file {0}", desc.TempFile));

                outlookFile.Subject = desc.Name;
                outlookFile.Save();
                outlookFile.SetHTML((!string.IsNullOrEmpty(desc.Description)) ? desc.Description : string.Empty);
                // The file is attached by value at position 1 under desc.Name, which is the
                // attachment GetItem exports again as attachments[1].
                outlookFile.Attachments.Add(desc.TempFile, OlAttachmentType.olByValue, 1, desc.Name);
                (outlookFile.OOMItem as Microsoft.Office.Interop.Outlook.DocumentItem).Sensitivity = (OlSensitivity)desc.Sensitivity;
                outlookFile.Categories = desc.Categories;
                // The creation time is written to the datereceived property.
                outlookFile.PropertyAccessor.SetProperty("urn:schemas:httpmail:datereceived", desc.Created);
                outlookFile.Save();
                retVal = true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException(string.Format("ERROR: FileItemManager Add failure"), e);
            }

            return retVal;
        }
    }
}
