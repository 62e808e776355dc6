/*
 * Wraps one Outlook folder together with its Folders and Items collections so that Dispose can
 * release all three COM objects; ForceDelete starts false and is only stored here.
 */
using System;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    public class ServiceFolderObject : IDisposable
    {
        public Microsoft.Office.Interop.Outlook.Folder Folder { get; set; }
        public string EntryID { get; private set; }
        public Microsoft.Office.Interop.Outlook.Folders Folders { get; set; }
        public Microsoft.Office.Interop.Outlook.Items Items { get; set; }
        public bool ForceDelete { get; set; }

        public ServiceFolderObject(Microsoft.Office.Interop.Outlook.Folder folder)
        {
            // A null folder leaves every property null and ForceDelete false.
            if (folder == null) return;

            Folder = folder;
            EntryID = Folder.EntryID;
            ForceDelete = false;

            // Either collection is left null if reading it throws, so callers must check both.
            try
            {
                Folders = Folder.Folders;
            }
            catch
            {
                Folders = null;
            }

            try
            {
                Items = Folder.Items;
            }
            catch 
            {
                Items = null;
            }

        }

        public void Dispose()
        {
            // FinalReleaseComObject drops every reference the runtime wrapper holds, so any other
            // variable still pointing at these objects becomes unusable; the child collections are
            // released before the folder.
            if (Items != null && System.Runtime.InteropServices.Marshal.IsComObject(Items))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(Items);
                Items = null;
            }

            if (Folders != null && System.Runtime.InteropServices.Marshal.IsComObject(Folders))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(Folders);
                Folders = null;
            }

            if (Folder != null && System.Runtime.InteropServices.Marshal.IsComObject(Folder))
            {
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(Folder);
                Folder = null;
            }

            GC.SuppressFinalize(this);
        }
    }
}
