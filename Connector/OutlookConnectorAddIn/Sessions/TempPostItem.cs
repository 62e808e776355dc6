using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn.Sessions
{
    /// <summary>
    /// One unsaved post item in the temp folder that OutlookItem uses to turn RTF into HTML and
    /// back; it is created on first use and never saved.
    /// </summary>
    public class TempPostItem
    {
        private static readonly TempPostItem m_instance = new TempPostItem();
        private Outlook.PostItem m_postItem;

        public static TempPostItem Instance
        {
            get { return m_instance; }
        }

        public Outlook.PostItem PostItem
        {
            get
            {
                lock (this)
                {
                    if (m_postItem == null)
                    {
                        m_postItem = (Outlook.PostItem)RootObjectsManagerOOM.Instance.TempFolder.Items.Add(Outlook.OlItemType.olPostItem);
                    }
                    return m_postItem;
                }
            }
        }
    }
}
