/*
 * Moves Outlook contacts and distribution lists between the Outlook object model and XML files
 * named by each Item's FileName. AddItem reads such a file through AddContact. AddContact either
 * reuses the Outlook item named by the Item's EntryID or creates one in the folder returned by
 * SetActiveFolder, overwrites its fields and saves it. It then hands back a fresh OutlookItem
 * through a ref parameter, which AddItem uses to update features and then disposes. GetItem goes
 * the other way: it opens the item by EntryID and writes an ApplicationData document whose layout
 * depends on whether the item is a distribution list. The flag-related overrides do no work and
 * return fixed results.
 */
using System;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.Outlook;

using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Other;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// Contact and distribution list manager for the Outlook object model.
    /// </summary>
    public class ContactItemManagerOOM : GenericItemManagerOOM
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        public ContactItemManagerOOM()
        {
        }
        #endregion

        #region Acces methods
        /// <summary>
        /// Add contact from XML
        /// </summary>
        /// <param name="item">Item to add</param>
        /// <returns></returns>
        public override bool AddItem(Item item)
        {
            // Stays false unless AddContact reports success. Exceptions from either branch are
            // logged and not rethrown, so callers learn the outcome only from this boolean.
            bool bResult = false;

            // A non-empty EntryID means the item already exists in Outlook and is updated in
            // place. An empty one leaves outlookItem null, which tells AddContact to create a new
            // item in the target folder.
            if (!string.IsNullOrEmpty(item.EntryID))
            {
                // Get Known Outlook Item
                OutlookItem outlookItem = new OutlookItem(item.EntryID);

                try
                {
                    // outlookItem is passed by ref because, on success, AddContact replaces it
                    // with a new wrapper around the saved Outlook object. UpdateItemFeaturesOOM
                    // then works on that replacement, not on the wrapper built from the EntryID.
                    bResult = AddContact(item, ref outlookItem);
                    if (bResult)
                    {
                        // Update Features
                        UpdateItemFeaturesOOM(item, outlookItem, false);
                    }
                }
                catch (System.Exception ex)
                {
                    // The same log text is used for the update path and the create path, so the
                    // log entry alone does not say which one failed.
                    Logger.Instance.WriteException(String.Format("ContactItem Manager - AddContact"), ex);
                }
                finally
                {
                    // Only a wrapper that actually holds an Outlook object is disposed. When the
                    // EntryID did not resolve, OOMItem is null and there is nothing to release.
                    if ((outlookItem != null) && (outlookItem.OOMItem != null))
                        outlookItem.Dispose();
                }
            }
            else
            {
                // Get New Outlook Item
                OutlookItem outlookItem = null;

                try
                {
                    // Here outlookItem starts null, so AddContact adds a new contact or list to
                    // the folder. On success the reference comes back pointing at the created
                    // item.
                    bResult = AddContact(item, ref outlookItem);
                    if (bResult)
                    {
                        // Update Features
                        UpdateItemFeaturesOOM(item, outlookItem, false);
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Instance.WriteException(String.Format("ContactItem Manager - AddContact"), ex);
                }
                finally
                {
                    // If AddContact failed before assigning the ref parameter, outlookItem is
                    // still null and nothing is disposed.
                    if (outlookItem != null)
                        outlookItem.Dispose();
                }
            }

            // True only when AddContact saved the item; any exception in the branch above leaves
            // it false.
            return bResult;	// Return back the result of the operation
		}

        /// <summary>
        /// Get contact in the XML
        /// </summary>
        /// <param name="entryID">Unique entryID</param>
        /// <param name="item">Item to get</param>
        /// <returns></returns>
        public override bool GetItem(string entryID, Item item)
        {
            //Get Known Outlook Item
            OutlookItem oItem = null;
            ContactItem contactItem = null;
            DistListItem distListItem = null;

            // The EntryID is copied onto the Item before the empty check, so even a rejected call
            // leaves the Item carrying the value it was given.
            item.EntryID = entryID;

            // An empty EntryID cannot identify an Outlook item. The method therefore fails without
            // opening Outlook or writing a file.
            if (string.IsNullOrEmpty(entryID))
                return false;

            // Decided once from the Outlook object's runtime type. It then selects either the
            // distribution-list layout or the contact layout of the XML.
            bool IsGroup;

            try
            {
                // Wrapping the EntryID opens the existing item. A null OOMItem means it was not
                // found, and the method returns false without producing a file.
                oItem = new OutlookItem(item.EntryID);
                if (oItem.OOMItem == null)
                    return false;

                // Marked fully downloaded because the whole item, body and attachments included,
                // is written to the file below.
                item.FullyDownloaded = true;
                // Anything that is not a DistListItem is treated as a contact and cast to
                // ContactItem later. EntryID is known to be non-empty here, so the flag passed to
                // UpdateItemFeaturesOOM is true.
                IsGroup = oItem.OOMItem is DistListItem;

                // Update Features
                UpdateItemFeaturesOOM(item, oItem, (!string.IsNullOrEmpty(item.EntryID)));
            }
            catch (System.Exception ex)
            {
                // Only failures while opening the item are caught and turned into false. Errors
                // later, while building the XML or saving the file, are not caught in this method
                // and reach the caller.
                Logger.Instance.WriteException(String.Format("ContactItem Manager - GetItem"), ex);
                return false;
            }

            // Date in ActiveSync format
            string sThisYear = "yyyy-MM-dd\\THH:mm:ss.fff\\Z";
            // Outlook dates equal to this value are treated as unset and left out of the XML. Any
            // other date is formatted with the pattern above: year-month-day, a literal T, the
            // time to milliseconds, and a literal Z.
            DateTime dtEmpty = new DateTime(4501, 1, 1);

            // Every exported field becomes a child of the single ApplicationData root.
            // AddXmlTextElement adds one named text element per call.
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement applicationData = xmlDoc.CreateElement("ApplicationData");
            xmlDoc.AppendChild(applicationData);

            if (IsGroup)
            {
                // The distribution-list layout holds the body, categories, list name, sensitivity
                // and, when present, the members.
                distListItem = ((DistListItem)oItem.OOMItem);

                XmlElement body = xmlDoc.CreateElement("Body");
                applicationData.AppendChild(body);
                AddXmlTextElement(xmlDoc, body, "Data", oItem.GetHTMLBody());
                // The body is always exported from GetHTMLBody, and Type 2 marks the data as HTML.
                AddXmlTextElement(xmlDoc, body, "Type", "2"); //HTML

                //DefaultProperty
                CategoriesExport(xmlDoc, applicationData, distListItem.Categories);
                AddXmlTextElement(xmlDoc, applicationData, "DLName", distListItem.DLName);
                // Sensitivity is written as the enum name that ToString produces.
                AddXmlTextElement(xmlDoc, applicationData, "Sensitivity", distListItem.Sensitivity.ToString());
                // A list with no members gets no Members element at all, not an empty one.
                if (distListItem.MemberCount > 0)
                {
                    XmlElement members = xmlDoc.CreateElement("Members");
                    applicationData.AppendChild(members);

                    // Member indexes in the Outlook object model are one-based, so the loop runs
                    // from 1 up to and including MemberCount.
                    for (int i = 1; i <= distListItem.MemberCount; i++)
                    {
                        Recipient recipient = null;
                        try
                        {
                            recipient = distListItem.GetMember(i);
                            // Members without an address are skipped. Because the release sits in
                            // a finally block, the continue still frees the recipient.
                            if (recipient.Address == null)
                                continue;

                            XmlElement member = xmlDoc.CreateElement("Member");
                            members.AppendChild(member);

                            AddXmlTextElement(xmlDoc, member, "Address", recipient.Address);
                            // The pattern removes a parenthesized token containing an @ and a
                            // later dot, then trims. A display name made of a person's name
                            // followed by their address in brackets is therefore exported as just
                            // the name. AddContact applies the same pattern on import.
                            AddXmlTextElement(xmlDoc, member, "Name", Regex.Replace(recipient.Name, @"\((\S*)@\S*\.\S*\)", "").Trim());
                        }
                        finally
                        {
                            // Each Recipient returned by GetMember is its own COM object.
                            // Releasing it on every iteration stops a large list from holding one
                            // reference per member until garbage collection.
                            if (recipient != null)
                                if (Marshal.IsComObject(recipient))
                                {
                                    Marshal.ReleaseComObject(recipient);
                                    recipient = null;
                                }
                        }
                    }
                }
            }
            else
            {
                // The contact layout mirrors ContactItem properties almost one to one. The
                // exceptions are InternetFreeBusyAddress, exported as FreeBusyURL, and
                // BusinessHomePage, exported as WebPage.
                contactItem = ((ContactItem)oItem.OOMItem);

                // Anniversary and Birthday are written only when they differ from the unset value
                // defined above.
                if (contactItem.Anniversary != dtEmpty)
                    AddXmlTextElement(xmlDoc, applicationData, "Anniversary", contactItem.Anniversary.ToString(sThisYear));

                AddXmlTextElement(xmlDoc, applicationData, "AssistantName", contactItem.AssistantName);

                Attachments attachments = contactItem.Attachments;
                // Attachments are exported through GetAttachments into the same root. The
                // collection's COM reference is then released at once, since nothing else reads
                // it.
                GetAttachments(attachments, xmlDoc, applicationData, true);
                if (attachments != null)
                    if (Marshal.IsComObject(attachments))
                    {
                        Marshal.ReleaseComObject(attachments);
                        attachments = null;
                    }

                if (contactItem.Birthday != dtEmpty)
                    AddXmlTextElement(xmlDoc, applicationData, "Birthday", contactItem.Birthday.ToString(sThisYear));

                // Same body export as for lists: HTML data from GetHTMLBody with Type 2.
                XmlElement body = xmlDoc.CreateElement("Body");
                applicationData.AppendChild(body);
                AddXmlTextElement(xmlDoc, body, "Data", oItem.GetHTMLBody());
                AddXmlTextElement(xmlDoc, body, "Type", "2"); //HTML

                AddXmlTextElement(xmlDoc, applicationData, "BusinessAddressCity", contactItem.BusinessAddressCity);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessAddressCountry", contactItem.BusinessAddressCountry);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessAddressPostalCode", contactItem.BusinessAddressPostalCode);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessAddressPostOfficeBox", contactItem.BusinessAddressPostOfficeBox);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessAddressState", contactItem.BusinessAddressState);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessAddressStreet", contactItem.BusinessAddressStreet);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessFaxNumber", contactItem.BusinessFaxNumber);
                AddXmlTextElement(xmlDoc, applicationData, "BusinessTelephoneNumber", contactItem.BusinessTelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "Business2TelephoneNumber", contactItem.Business2TelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "CallbackTelephoneNumber", contactItem.CallbackTelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "CarTelephoneNumber", contactItem.CarTelephoneNumber);
                // Categories go through CategoriesExport, the counterpart of the CategoriesImport
                // call in AddContact, instead of being written as a single text element here.
                CategoriesExport(xmlDoc, applicationData, contactItem.Categories);
                AddXmlTextElement(xmlDoc, applicationData, "CompanyMainTelephoneNumber", contactItem.CompanyMainTelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "CompanyName", contactItem.CompanyName);
                AddXmlTextElement(xmlDoc, applicationData, "Department", contactItem.Department);
                AddXmlTextElement(xmlDoc, applicationData, "Email1Address", contactItem.Email1Address);
                AddXmlTextElement(xmlDoc, applicationData, "Email2Address", contactItem.Email2Address);
                AddXmlTextElement(xmlDoc, applicationData, "Email3Address", contactItem.Email3Address);
                AddXmlTextElement(xmlDoc, applicationData, "FileAs", contactItem.FileAs);
                AddXmlTextElement(xmlDoc, applicationData, "FirstName", contactItem.FirstName);
                AddXmlTextElement(xmlDoc, applicationData, "FreeBusyURL", contactItem.InternetFreeBusyAddress);
                // Gender is written as its integer value. This matches AddContact, which reads it
                // back with Convert.ToInt32 and casts the result to OlGender.
                AddXmlTextElement(xmlDoc, applicationData, "Gender", ((int)contactItem.Gender).ToString());
                AddXmlTextElement(xmlDoc, applicationData, "HomeAddressCity", contactItem.HomeAddressCity);
                AddXmlTextElement(xmlDoc, applicationData, "HomeAddressCountry", contactItem.HomeAddressCountry);
                AddXmlTextElement(xmlDoc, applicationData, "HomeAddressPostalCode", contactItem.HomeAddressPostalCode);
                AddXmlTextElement(xmlDoc, applicationData, "HomeAddressPostOfficeBox", contactItem.HomeAddressPostOfficeBox);
                AddXmlTextElement(xmlDoc, applicationData, "HomeAddressState", contactItem.HomeAddressState);
                AddXmlTextElement(xmlDoc, applicationData, "HomeAddressStreet", contactItem.HomeAddressStreet);
                AddXmlTextElement(xmlDoc, applicationData, "HomeFaxNumber", contactItem.HomeFaxNumber);
                AddXmlTextElement(xmlDoc, applicationData, "HomeTelephoneNumber", contactItem.HomeTelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "Home2TelephoneNumber", contactItem.Home2TelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "IMAddress", contactItem.IMAddress);
                AddXmlTextElement(xmlDoc, applicationData, "ISDNNumber", contactItem.ISDNNumber);
                AddXmlTextElement(xmlDoc, applicationData, "JobTitle", contactItem.JobTitle);
                AddXmlTextElement(xmlDoc, applicationData, "LastName", contactItem.LastName);
                AddXmlTextElement(xmlDoc, applicationData, "ManagerName", contactItem.ManagerName);
                AddXmlTextElement(xmlDoc, applicationData, "MiddleName", contactItem.MiddleName);
                AddXmlTextElement(xmlDoc, applicationData, "MobileTelephoneNumber", contactItem.MobileTelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "NickName", contactItem.NickName);
                AddXmlTextElement(xmlDoc, applicationData, "OfficeLocation", contactItem.OfficeLocation);
                AddXmlTextElement(xmlDoc, applicationData, "OtherAddressCity", contactItem.OtherAddressCity);
                AddXmlTextElement(xmlDoc, applicationData, "OtherAddressCountry", contactItem.OtherAddressCountry);
                AddXmlTextElement(xmlDoc, applicationData, "OtherAddressPostalCode", contactItem.OtherAddressPostalCode);
                AddXmlTextElement(xmlDoc, applicationData, "OtherAddressPostOfficeBox", contactItem.OtherAddressPostOfficeBox);
                AddXmlTextElement(xmlDoc, applicationData, "OtherAddressState", contactItem.OtherAddressState);
                AddXmlTextElement(xmlDoc, applicationData, "OtherAddressStreet", contactItem.OtherAddressStreet);
                AddXmlTextElement(xmlDoc, applicationData, "OtherFaxNumber", contactItem.OtherFaxNumber);
                AddXmlTextElement(xmlDoc, applicationData, "PagerNumber", contactItem.PagerNumber);
                AddXmlTextElement(xmlDoc, applicationData, "PrimaryTelephoneNumber", contactItem.PrimaryTelephoneNumber);
                AddXmlTextElement(xmlDoc, applicationData, "Profession", contactItem.Profession);
                AddXmlTextElement(xmlDoc, applicationData, "RadioTelephoneNumber", contactItem.RadioTelephoneNumber);
                // Sensitivity is written with ToString on the enum, and AddContact reads it back
                // with Enum.Parse, which accepts both names and numeric text.
                AddXmlTextElement(xmlDoc, applicationData, "Sensitivity", contactItem.Sensitivity.ToString());
                AddXmlTextElement(xmlDoc, applicationData, "Spouse", contactItem.Spouse);
                AddXmlTextElement(xmlDoc, applicationData, "Suffix", contactItem.Suffix);
                AddXmlTextElement(xmlDoc, applicationData, "TelexNumber", contactItem.TelexNumber);
                AddXmlTextElement(xmlDoc, applicationData, "Title", contactItem.Title);
                // BusinessHomePage is exported under the name WebPage. AddContact maps a
                // Contacts:WebPage element back to the same property.
                AddXmlTextElement(xmlDoc, applicationData, "WebPage", contactItem.BusinessHomePage);
            }

            if (oItem != null)
                if (Marshal.IsComObject(oItem))
                {
                    Marshal.ReleaseComObject(oItem);
                    contactItem = null;
                }

            // The distribution list reference is released once the members and fields have all
            // been read into the XML.
            if (distListItem != null)
                if (Marshal.IsComObject(distListItem))
                {
                    Marshal.ReleaseComObject(distListItem);
                    distListItem = null;
                }

            // The wrapper is disposed only while it still holds a COM object. The XML document is
            // saved after this, so no Outlook object is held during file writing.
            if (oItem != null)
                if (oItem.OOMItem != null)
                    if (Marshal.IsComObject(oItem.OOMItem))
                        oItem.Dispose();

            // Save the file
            xmlDoc.Save(item.FileName);
            // Reached only after the document has been saved to item.FileName, which replaces any
            // earlier file at that path.
            return true;
        }

        /// <summary>
        /// Get the item flags (FollowUp flags) in the xml file
        /// </summary>
        /// <param name="mailItem">Item to retrieve</param>
        /// <param name="oItem">Outlook object</param>
        /// <returns></returns>
        public override bool DisplayItemFlags(Item mailItem, object oItem)
        {
            // Close the method
            return true;
        }

        /// <summary>
        /// Display the item
        /// </summary>
        /// <param name="mailItem">Item with body</param>
        /// <param name="oItem">Outlook object</param>
        /// <returns></returns>
        public override bool DisplayItem(Item mailItem, object oItem)
        {
			// Close the method
            return true;
        }

        /// <summary>
        /// The checksum is the item's last modification time in ticks, written as a decimal string.
        /// Any save that moves that time yields a different value.
        /// </summary>
        public override string GetItemChecksum(OutlookItem oItem)
        {
            return Convert.ToString(oItem.LastModificationTime.Ticks);
        }

        /// <summary>
        /// Gets the ZaltaVex flag value based on Outlook item
        /// </summary>
        /// <param name="oItem"></param>
        /// <returns></returns>
        public override long GetItemFlag(OutlookItem oItem)
        {
            // Contacts carry no flag value in this manager, so zero is returned for every item.
            return 0;
        }

        /// <summary>
        /// Change OOM Item Flags <-> Follow-Up
        /// </summary>
		/// <param name="mailItem">Item to flag change</param>
        /// <returns></returns>
        public override bool ChangeItemFlag(Item mailItem)
        {
            // Nothing is changed on the Outlook side; every call reports success.
            return true;
        }
        
        /// <summary>
        /// Save contact item to the Outlook store
        /// </summary>
        /// <param name="item"></param>
        /// <returns></returns>
        private bool AddContact(Item item, ref OutlookItem outlookItem)
        {
            #region Part 0a. Declaration

            // COM Objects
            ContactItem contactItem = null;
            // Only one of contactItem and distListItem is used per call. The choice depends on
            // whether the XML contains a DLName element.
            DistListItem distListItem = null;
            // The folder is a COM object owned by this method and released in the finally block at
            // the end, whatever the outcome.
            Microsoft.Office.Interop.Outlook.Folder parentFolder = null;

            // Status value
            bool bResult = false;
            bool IsGroup = false;
            #endregion

            #region Part 0b. Find parent folder
            // Set Active Folder
            if ((parentFolder = SetActiveFolder(item)) == null)
                return false;

            #endregion

            // Everything after the folder lookup runs in one try block. Any exception, from
            // loading the file to saving the item, is logged and becomes a false result.
            try
            {
                #region Part 1. Pre-set
                // Load item from XML
                XmlDocument xmlDoc = new XmlDocument();
                // The XML is read from the Item's FileName. A missing or malformed file throws,
                // and the call ends with false.
                xmlDoc.Load(item.FileName);

                // FindNode searches under the root for a DLName element. Its presence alone
                // decides that the file describes a distribution list.
                XmlNode xmlNode = FindNode(xmlDoc.FirstChild, "DLName");
                if (xmlNode != null) IsGroup = true;

                if (IsGroup)
                {
                    #region Part 1.1 Pre-set Group
                    // Create a new distribution list in the parent folder
                    if (outlookItem == null)
                    {
                        // With no existing item, a new distribution list is added to the folder.
                        // Otherwise the existing Outlook object is updated in place.
                        distListItem = (DistListItem)parentFolder.Items.Add(OlItemType.olDistributionListItem);
                    }
                    else
                    {
                        distListItem = (DistListItem)outlookItem.OOMItem;
                    }

                    // Categories are cleared first, so a file without a categories element leaves
                    // the list uncategorized and old categories are not kept.
                    distListItem.Categories = string.Empty;

                    // Only direct children of the root are matched by name. Elements with no child
                    // node are skipped, so an empty element never clears a field.
                    foreach (XmlNode node in xmlDoc.FirstChild.ChildNodes)
                    {
                        // Check if there is a children of the first node
                        if (node.FirstChild == null)
                            continue;

                        //Create CAL Compatible mail item
                        MailItem calItem;
                        Recipients recipients;

                        switch (node.Name)
                        {
                            case "Contacts:Body":
                                distListItem.Body = node.FirstChild.Value;
                                break;
                            case "AirSyncBase:Body":
                                // The AirSyncBase:Body element is handed to AddBody. A false
                                // result ends the whole call with false before Save, though the
                                // finally block still releases the folder.
                                if (!AddBody(node, new OutlookItem(distListItem)))
                                    return false;
                                break;
                            case "Contacts:Categories":
                                distListItem.Categories = CategoriesImport(node);
                                break;
                            case "DLName":
                                distListItem.DLName = node.FirstChild.Value;
                                break;
                            case "Sensitivity":
                                // This path converts sensitivity with Convert.ToInt32, so it
                                // expects numeric text.
                                distListItem.Sensitivity = (OlSensitivity)Convert.ToInt32(node.FirstChild.Value);
                                break;
                            case "Members":
                                // Create a CalItem compatible recipient collection
                                calItem = (MailItem)m_application.CreateItem(OlItemType.olMailItem);
                                recipients = calItem.Recipients;

                                //Delete items
                                try
                                {
                                    // Existing members are removed from the highest index down, so
                                    // each removal does not shift the indexes still to be visited.
                                    // Any error stops the removal silently, and processing
                                    // continues with the new members.
                                    for (int i = distListItem.MemberCount; i > 0; i--)
                                    {
                                        Recipient recipient = distListItem.GetMember(i);
                                        distListItem.RemoveMember(recipient);
                                    }
                                }
                                catch
                                {
                                }

                                // Process through members
                                foreach (XmlNode member in node.ChildNodes)
                                {
                                    // Both values default to empty, so a member that lacks one of
                                    // the elements is still built from the other.
                                    string sAddress = "";
                                    string sName = "";

                                    foreach (XmlNode element in member.ChildNodes)
                                    {
                                        if (element.FirstChild == null)
                                            continue;

                                        switch (element.Name)
                                        {
                                            case "Address":
                                                sAddress = element.FirstChild.Value;
                                                break;
                                            case "Name":
                                                sName = element.FirstChild.Value;
                                                break;
                                        }
                                    }

                                    // Add the new member
                                    if (!string.IsNullOrEmpty(sAddress) || !string.IsNullOrEmpty(sName))
                                    {
                                        // Remove email from contact name
                                        string sNewName = Regex.Replace(sName, @"\((\S*)@\S*\.\S*\)", "").Trim();
                                        // Name + Email -new CAL strategy
                                        string sRecipient = string.IsNullOrEmpty(sNewName) ? string.Format("<{0}>", sAddress) : string.Format("\"{0}\" <{1}>", sNewName, sAddress);
                                        // After the bracketed address is stripped from the name,
                                        // the name "Ann Lee" with address A becomes "\"Ann Lee\"
                                        // <A>". An empty name gives "<A>".
                                        Recipient objRp = recipients.Add(sRecipient);
                                        // An unresolved recipient is only logged at debug level.
                                        // It stays in the collection and is still added to the
                                        // list by AddMembers below.
                                        if (!objRp.Resolve())
                                        {
                                            Logger.Instance.WriteLog(LogLevel.DebugPriority, string.Format("ContactItem Manager - DistList: name {0}, email {1}, recipient {2}", sName, sAddress, sRecipient));
                                        }
                                    }
                                }

                                //Add members to the item
                                distListItem.AddMembers(recipients);

                                //Dispose temporary email
                                calItem.Delete();
                                break;
                        }
                    }

                    // The list is saved once, after every element has been applied. It is then
                    // wrapped in a new OutlookItem that is handed back through the ref parameter.
                    distListItem.Save();
                    outlookItem = new OutlookItem(distListItem);
                    #endregion
                }
                else
                {
                    #region Part 1.2 Pre-set Contact
                    // Create a new contact in the parent folder
                    if (outlookItem == null)
                    {
                        // With no existing item, a new contact is added to the folder. Otherwise
                        // the existing contact is overwritten in place.
                        contactItem = (ContactItem)parentFolder.Items.Add(OlItemType.olContactItem);
                    }
                    else
                    {
                        contactItem = ((ContactItem)outlookItem.OOMItem);
                    }
                    // Without this the contact photo is missing after a sync (when saved)
                    if (contactItem.HasPicture)
                    {
                        // After this call the contact has a picture only if the file supplies a
                        // Contacts:Picture element.
                        contactItem.RemovePicture();
                    }

                    // Attachments are deleted from the last index down because the collection is
                    // one-based and shrinks with each delete. The file's Attachments element,
                    // handled by AddAttachments, then supplies the new set.
                    if (CountAttachments(contactItem.Attachments) > 0)
                    {
                        for (int i = contactItem.Attachments.Count; i > 0; i--)
                        {
                            contactItem.Attachments[i].Delete();
                        }
                    }

                    // Every text field is blanked before the file is applied, so the import is a
                    // full replacement: any field absent from the XML ends up empty. Anniversary,
                    // Birthday, Gender and Sensitivity are not reset here, so they keep their
                    // previous values unless the file sets them.
                    contactItem.AssistantName = "";
                    contactItem.AssistantTelephoneNumber = "";
                    contactItem.Body = "";
                    contactItem.BusinessAddressCity = "";
                    contactItem.BusinessAddressCountry = "";
                    contactItem.BusinessAddressPostalCode = "";
                    contactItem.BusinessAddressPostOfficeBox = "";
                    contactItem.BusinessAddressState = "";
                    contactItem.BusinessAddressStreet = "";
                    contactItem.BusinessFaxNumber = "";
                    contactItem.BusinessTelephoneNumber = "";
                    contactItem.Business2TelephoneNumber = "";
                    contactItem.CallbackTelephoneNumber = "";
                    contactItem.CarTelephoneNumber = "";
                    contactItem.Categories = "";
                    contactItem.CompanyMainTelephoneNumber = "";
                    contactItem.CompanyName = "";
                    contactItem.Department = "";
                    contactItem.Email1Address = "";
                    contactItem.Email2Address = "";
                    contactItem.Email3Address = "";
                    contactItem.FileAs = "";
                    contactItem.FirstName = "";
                    contactItem.InternetFreeBusyAddress = "";
                    contactItem.HomeAddressCity = "";
                    contactItem.HomeAddressCountry = "";
                    contactItem.HomeAddressPostalCode = "";
                    contactItem.HomeAddressPostOfficeBox = "";
                    contactItem.HomeAddressState = "";
                    contactItem.HomeAddressStreet = "";
                    contactItem.HomeFaxNumber = "";
                    contactItem.HomeTelephoneNumber = "";
                    contactItem.Home2TelephoneNumber = "";
                    contactItem.IMAddress = "";
                    contactItem.ISDNNumber = "";
                    contactItem.JobTitle = "";
                    contactItem.LastName = "";
                    contactItem.ManagerName = "";
                    contactItem.MiddleName = "";
                    contactItem.MobileTelephoneNumber = "";
                    contactItem.NickName = "";
                    contactItem.OfficeLocation = "";
                    contactItem.OtherAddressCity = "";
                    contactItem.OtherAddressCountry = "";
                    contactItem.OtherAddressPostalCode = "";
                    contactItem.OtherAddressPostOfficeBox = "";
                    contactItem.OtherAddressState = "";
                    contactItem.OtherAddressStreet = "";
                    contactItem.OtherFaxNumber = "";
                    contactItem.PagerNumber = "";
                    contactItem.PrimaryTelephoneNumber = "";
                    contactItem.Profession = "";
                    contactItem.RadioTelephoneNumber = "";
                    contactItem.Spouse = "";
                    contactItem.Suffix = "";
                    contactItem.TelexNumber = "";
                    contactItem.Title = "";
                    contactItem.BusinessHomePage = "";
                    #endregion

                    #region Part 1. Fill-in Contact Fields
                    // process through child nodes
                    foreach (XmlNode node in xmlDoc.FirstChild.ChildNodes)
                    {
                        // Check if there is a children of the first node
                        if (node.FirstChild != null)
                        {
                            // Most element names carry a Contacts: or Contacts2: prefix.
                            // CallbackTelephoneNumber, FreeBusyURL, Gender, ISDNNumber,
                            // OtherFaxNumber, PrimaryTelephoneNumber, Profession, Sensitivity and
                            // TelexNumber are matched without one. Unknown names are ignored.
                            switch (node.Name)
                            {
                                case "Contacts:Anniversary":
                                    // DateTime.Parse reads the text using the current culture.
                                    // Text it cannot read throws, and the whole import returns
                                    // false.
                                    contactItem.Anniversary = DateTime.Parse(node.FirstChild.Value);
                                    break;
                                case "Contacts:AssistantName":
                                    contactItem.AssistantName = node.FirstChild.Value;
                                    break;
                                case "Contacts:AssistantTelephoneNumber":
                                    contactItem.AssistantTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:Birthday":
                                    contactItem.Birthday = DateTime.Parse(node.FirstChild.Value);
                                    break;
                                case "Contacts:Body":
                                    contactItem.Body = node.FirstChild.Value;
                                    break;
                                case "AirSyncBase:Body":
                                    // A failed body import ends the call before either save, so
                                    // the contact is left with its fields already blanked but not
                                    // saved.
                                    if (!AddBody(node, new OutlookItem(contactItem)))
                                        return false;
                                    break;
                                case "Contacts:BusinessAddressCity":
                                    contactItem.BusinessAddressCity = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessAddressCountry":
                                    contactItem.BusinessAddressCountry = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessAddressPostalCode":
                                    contactItem.BusinessAddressPostalCode = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessAddressPostOfficeBox":
                                    contactItem.BusinessAddressPostOfficeBox = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessAddressState":
                                    contactItem.BusinessAddressState = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessAddressStreet":
                                    contactItem.BusinessAddressStreet = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessFaxNumber":
                                    contactItem.BusinessFaxNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:BusinessTelephoneNumber":
                                    contactItem.BusinessTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:Business2TelephoneNumber":
                                    contactItem.Business2TelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "CallbackTelephoneNumber":
                                    contactItem.CallbackTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:CarTelephoneNumber":
                                    contactItem.CarTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:Categories":
                                    contactItem.Categories = CategoriesImport(node);
                                    break;
                                case "Contacts2:CompanyMainTelephoneNumber":
                                    contactItem.CompanyMainTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:CompanyName":
                                    contactItem.CompanyName = node.FirstChild.Value;
                                    break;
                                case "Contacts:Department":
                                    contactItem.Department = node.FirstChild.Value;
                                    break;
                                case "Contacts:Email1Address":
                                    contactItem.Email1Address = node.FirstChild.Value;
                                    break;
                                case "Contacts:Email2Address":
                                    contactItem.Email2Address = node.FirstChild.Value;
                                    break;
                                case "Contacts:Email3Address":
                                    contactItem.Email3Address = node.FirstChild.Value;
                                    break;
                                case "Contacts:FileAs":
                                    contactItem.FileAs = node.FirstChild.Value;
                                    break;
                                case "Contacts:FirstName":
                                    contactItem.FirstName = node.FirstChild.Value;
                                    break;
                                case "FreeBusyURL":
                                    contactItem.InternetFreeBusyAddress = node.FirstChild.Value;
                                    break;
                                case "Gender":
                                    // Gender must be numeric text; the parsed integer is cast to
                                    // OlGender, mirroring the export in GetItem.
                                    contactItem.Gender = (OlGender)Convert.ToInt32(node.FirstChild.Value);
                                    break;
                                case "Contacts:HomeAddressCity":
                                    contactItem.HomeAddressCity = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeAddressCountry":
                                    contactItem.HomeAddressCountry = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeAddressPostalCode":
                                    contactItem.HomeAddressPostalCode = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeAddressPostOfficeBox":
                                    contactItem.HomeAddressPostOfficeBox = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeAddressState":
                                    contactItem.HomeAddressState = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeAddressStreet":
                                    contactItem.HomeAddressStreet = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeFaxNumber":
                                    contactItem.HomeFaxNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:HomeTelephoneNumber":
                                    contactItem.HomeTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:Home2TelephoneNumber":
                                    contactItem.Home2TelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts2:IMAddress":
                                    contactItem.IMAddress = node.FirstChild.Value;
                                    break;
                                case "ISDNNumber":
                                    contactItem.ISDNNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:JobTitle":
                                    contactItem.JobTitle = node.FirstChild.Value;
                                    break;
                                case "Contacts:LastName":
                                    contactItem.LastName = node.FirstChild.Value;
                                    break;
                                case "Contacts2:ManagerName":
                                    contactItem.ManagerName = node.FirstChild.Value;
                                    break;
                                case "Contacts:MiddleName":
                                    contactItem.MiddleName = node.FirstChild.Value;
                                    break;
                                case "Contacts:MobileTelephoneNumber":
                                    contactItem.MobileTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts2:NickName":
                                    contactItem.NickName = node.FirstChild.Value;
                                    break;
                                case "Contacts:OfficeLocation":
                                    contactItem.OfficeLocation = node.FirstChild.Value;
                                    break;
                                case "Contacts:OtherAddressCity":
                                    contactItem.OtherAddressCity = node.FirstChild.Value;
                                    break;
                                case "Contacts:OtherAddressCountry":
                                    contactItem.OtherAddressCountry = node.FirstChild.Value;
                                    break;
                                case "Contacts:OtherAddressPostalCode":
                                    contactItem.OtherAddressPostalCode = node.FirstChild.Value;
                                    break;
                                case "Contacts:OtherAddressPostOfficeBox":
                                    contactItem.OtherAddressPostOfficeBox = node.FirstChild.Value;
                                    break;
                                case "Contacts:OtherAddressState":
                                    contactItem.OtherAddressState = node.FirstChild.Value;
                                    break;
                                case "Contacts:OtherAddressStreet":
                                    contactItem.OtherAddressStreet = node.FirstChild.Value;
                                    break;
                                case "OtherFaxNumber":
                                    contactItem.OtherFaxNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:PagerNumber":
                                    contactItem.PagerNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:Picture":
                                    // The picture arrives as base64. It is decoded into a file
                                    // inside a temporary directory because AddPicture takes a file
                                    // path, and that directory is deleted recursively right after.
                                    string sPath = QuickFile.GetTempDirectory(ConnectorSettings.Instance.ApplicationTempPath);
                                    string sFilePicture = Path.Combine(sPath, "image.jpg");
                                    QuickFile.SaveDataToFile(Convert.FromBase64String(node.FirstChild.Value), sFilePicture);
                                    contactItem.AddPicture(sFilePicture);
                                    Directory.Delete(sPath, true);
                                    break;
                                case "PrimaryTelephoneNumber":
                                    contactItem.PrimaryTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Profession":
                                    contactItem.Profession = node.FirstChild.Value;
                                    break;
                                case "Contacts:RadioTelephoneNumber":
                                    contactItem.RadioTelephoneNumber = node.FirstChild.Value;
                                    break;
                                case "Sensitivity":
                                    // Text that is neither a known name nor a number throws here,
                                    // and the import ends with false.
                                    contactItem.Sensitivity = (OlSensitivity)Enum.Parse(typeof(OlSensitivity), node.FirstChild.Value);
                                    break;
                                case "Contacts:Spouse":
                                    contactItem.Spouse = node.FirstChild.Value;
                                    break;
                                case "Contacts:Suffix":
                                    contactItem.Suffix = node.FirstChild.Value;
                                    break;
                                case "TelexNumber":
                                    contactItem.TelexNumber = node.FirstChild.Value;
                                    break;
                                case "Contacts:Title":
                                    contactItem.Title = node.FirstChild.Value;
                                    break;
                                case "Contacts:WebPage":
                                    contactItem.BusinessHomePage = node.FirstChild.Value;
                                    break;
                                case "Attachments":
                                    // A failed attachment import stops the call in the same way as
                                    // a failed body import.
                                    if (!AddAttachments(node, new OutlookItem(contactItem)))
                                        return false;
                                    break;
                            }
                        }
                    }
                    #endregion

                    // The first save happens before the display names are derived. Those are built
                    // from FullName and the email addresses of the saved contact.
                    contactItem.Save();

                    #region Part 1a. Pre-set DisplayName
                    // With FullName "Ann Lee" and Email1Address A, Email1DisplayName becomes "Ann
                    // Lee (A)". Without a full name, the address alone is used. Slots with an
                    // empty address are left unchanged.
                    if (!string.IsNullOrEmpty(contactItem.FullName))
                    {
                        // Use Fullname
                        if (!string.IsNullOrEmpty(contactItem.Email1Address))
                            contactItem.Email1DisplayName = contactItem.FullName + " (" + contactItem.Email1Address + ")";
                        if (!string.IsNullOrEmpty(contactItem.Email2Address))
                            contactItem.Email2DisplayName = contactItem.FullName + " (" + contactItem.Email2Address + ")";
                        if (!string.IsNullOrEmpty(contactItem.Email3Address))
                            contactItem.Email3DisplayName = contactItem.FullName + " (" + contactItem.Email3Address + ")";
                    }
                    else
                    {
                        // Use only Email
                        if (!string.IsNullOrEmpty(contactItem.Email1Address))
                            contactItem.Email1DisplayName = contactItem.Email1Address;
                        if (!string.IsNullOrEmpty(contactItem.Email2Address))
                            contactItem.Email2DisplayName = contactItem.Email2Address;
                        if (!string.IsNullOrEmpty(contactItem.Email3Address))
                            contactItem.Email3DisplayName = contactItem.Email3Address;
                    }
                    #endregion

                    // A second save is needed so the display names set above are stored on the
                    // item.
                    contactItem.Save();

                    // The new wrapper replaces the caller's reference, and AddItem disposes it
                    // after updating features.
                    outlookItem = new OutlookItem(contactItem);
                    #endregion
                }

                // Success
                bResult = true;
            }
            catch (System.Exception ex)
            {
                // Only the exception message is logged, and bResult stays false.
                Logger.Instance.WriteLog($" Contactitemmanager Exception{ex.Message}");
            }
            finally
            {
                // The folder is released on every path after a successful lookup, including the
                // early returns from failed body or attachment imports.
                if (parentFolder != null)
                    if (Marshal.IsComObject(parentFolder))
                    {
                        Marshal.ReleaseComObject(parentFolder);
                        parentFolder = null;
                    }
            }

            // Close the method
            return bResult;
        }
        #endregion

    }
}
