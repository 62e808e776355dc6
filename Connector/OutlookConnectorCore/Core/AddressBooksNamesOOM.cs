/*
 * Renames the Outlook folders marked to show as address books, following the handling mode given
 * at construction. SetAddressBooksNames first counts the address books in the whole tree, and
 * renames only when there is more than one. That count also sets the width of the numeric prefix.
 * IterateOutlookFolders then walks the tree depth first, visiting each level's subfolders in name
 * order, and passes a shared index by ref so numbering runs across the whole tree. Each child
 * folder COM object is released once its subtree has been processed.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Zaltavex.OutlookConnectorStorage;
using Microsoft.Office.Interop.Outlook;
using ConnectorFolder = Zaltavex.OutlookConnectorObjects.Objects.Folder;

namespace Zaltavex.OutlookConnectorCore.Core
{
    /// <summary>
    /// ZaltavexOutlookConnector Outlook client address books names handling class
    /// </summary>
    public class AddressBooksNamesOOM
    {
        #region < Fields >

        /// <summary>
        /// Fixed at construction; in Manual mode SetAddressBooksNames changes nothing.
        /// </summary>
        private ConnectorSettings.AddressBooksNamesHandling m_handling;

        #endregion

        #region << AddressBooksNamesOOM >>

        /// <summary>
        /// AddressBooksNamesOOM constructor
        /// </summary>
        public AddressBooksNamesOOM(ConnectorSettings.AddressBooksNamesHandling handling)
        {
            m_handling =handling;
        }

        #endregion

        #region << SetAddressBooksNames >>

        /// <summary>
        /// Sets address books names in Outlook
        /// </summary>
        /// <param name="root">root outlook folder to start from</param>
        /// <param name="outlookFolders">connector outlook folders</param>
        public void SetAddressBooksNames(Folder root, Dictionary<string, ConnectorFolder> outlookFolders)
        {
            if (m_handling != ConnectorSettings.AddressBooksNamesHandling.Manual)
            {
                int index = 1;
                int indent = 0;
                // With zero or one address book nothing is renamed, whatever the mode, including
                // NamesOnly and DisplayPath.
                int addressBooks = CountAddressBooks(root);

                if (addressBooks > 1)
                {
                    // Prefix width is the digit count of the total, e.g. 12 books gives 2, so
                    // indices print as 01 to 12.
                    int prefixLength = addressBooks.ToString().Length;

                    IterateOutlookFolders(ref index, indent, root, prefixLength, outlookFolders);
                }
            }
        }

        /// <summary>
        /// Sorts Outlook folders by name
        /// </summary>
        /// <param name="folders">folders to sort</param>
        /// <returns>sorted folder list</returns>
        private List<Folder> SortedFolders(Folders folders)
        {
            List<Folder> list = new List<Folder>();

            foreach (Folder folder in folders)
            {
                list.Add(folder);
            }

            // Sorting by Name with string.CompareTo makes the numbering follow name order within
            // each level.
            list.Sort((folder1, folder2) => folder1.Name.CompareTo(folder2.Name));

            return list;
        }

        /// <summary>
        /// Iterates Outlook folders and sets address book names
        /// </summary>
        /// <param name="index">address books index</param>
        /// <param name="indent">address books indent</param>
        /// <param name="folder">actual folder</param>
        /// <param name="prefixLength">prefix length</param>
        /// <param name="outlookFolders">connector outlook folders</param>
        private void IterateOutlookFolders(ref int index, int indent, Folder folder, int prefixLength, Dictionary<string, ConnectorFolder> outlookFolders)
        {
            if (folder != null)
            {
                Folders folders = folder.Folders;
                List<Folder> list = SortedFolders(folders);

                int count;
                if ((count = list.Count) > 0)
                {
                    foreach (Folder child in list)
                    {
                        // Set only in Hierarchical mode when this child receives a numbered name,
                        // so only the descendants of a numbered book get a deeper indent.
                        bool childAdded = false;

                        if (child != null)
                        {
                            if (child.ShowAsOutlookAB)
                            {
                                switch (m_handling)
                                {
                                    case ConnectorSettings.AddressBooksNamesHandling.Hierarchical:
                                        string owner = null;
                                        
                                        if (indent == 0)
                                        {
                                            // The dictionary indexer requires each top-level
                                            // address book's EntryID to be a key, since a missing
                                            // key throws; a null value leaves the owner empty.
                                            ConnectorFolder rootFolder = outlookFolders[child.EntryID];
                                            if (rootFolder != null) 
                                            {
                                                owner = rootFolder.Owner;
                                            }

                                            if (!string.IsNullOrEmpty(owner))
                                            {
                                                // A non-empty owner gets a trailing backslash, e.g.
                                                // X becomes X\, so it reads as a path before the
                                                // folder name.
                                                owner = string.Format(@"{0}\", owner);
                                            }
                                        }

                                        // For prefixLength 2 this builds the format
                                        // {0:D2}{1}{2}{3}: padded index, spacing, owner, folder
                                        // name.
                                        string format = string.Format("{{0:D{0}}}{{1}}{{2}}{{3}}", prefixLength);

                                        // Spacing is 1 at the top level and (indent + 1) * 2 below
                                        // it. For example, index 3 at top level with owner T\ and
                                        // folder A gives "03 T\A", and index 4 at indent 1 gives
                                        // "04", four spaces, then the name.
                                        string name = string.Format(format, index, new string(' ', indent == 0 ? 1 : (indent + 1) * 2), owner, child.Name);
                                        child.AddressBookName = name;

                                        // The index is shared by ref, so the next book anywhere in
                                        // the tree, including one deeper in the recursion, gets
                                        // the following number.
                                        index++;

                                        if (!childAdded)
                                        {
                                            childAdded = true;
                                        }

                                        break;
                                    case ConnectorSettings.AddressBooksNamesHandling.DisplayPath:
                                        // DisplayPath also looks up the dictionary by EntryID; a
                                        // null entry leaves the current address book name
                                        // unchanged.
                                        ConnectorFolder tempFolder = outlookFolders[child.EntryID];
                                        if (tempFolder != null)
                                        {
                                            child.AddressBookName = tempFolder.DisplayPath;
                                        }
                                       
                                        break;
                                    case ConnectorSettings.AddressBooksNamesHandling.NamesOnly:
                                        child.AddressBookName = child.Name;
                                        break;
                                }
                            }

                            // Recursion runs for every non-null child, address book or not, so
                            // books nested under ordinary folders are still reached.
                            IterateOutlookFolders(ref index, childAdded ? indent + 1 : indent, child, prefixLength, outlookFolders);

                            // Released only after the recursive call, because the subtree walk
                            // still reads this child's Folders.
                            if (Marshal.IsComObject(child)) Marshal.ReleaseComObject(child);
                        }
                    }

                    // Only reached when the list is non-empty.
                    if (Marshal.IsComObject(folders)) Marshal.ReleaseComObject(folders);
                }
            }
        }

        /// <summary>
        /// Counts number of address books recursively
        /// </summary>
        /// <param name="folder">root folder to start from</param>
        /// <returns>address books count</returns>
        private int CountAddressBooks(Folder folder)
        {
            // Uses the same recursive walk as the renaming pass, counting every folder with
            // ShowAsOutlookAB set at any depth.
            int count = 0;

            foreach (Folder child in folder.Folders)
            {
                if (child != null)
                {
                    if (child.ShowAsOutlookAB)
                    {
                        count++;
                    }

                    count += CountAddressBooks(child);

                    if (Marshal.IsComObject(child)) Marshal.ReleaseComObject(child);
                }
            }

            return count;
        }

        #endregion
    }
}
