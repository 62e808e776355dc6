using System.Collections.Generic;
using Zaltavex.OutlookConnectorObjects.Objects;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Zaltavex.OutlookConnectorAddIn.Sessions
{
    /// <summary>
    /// Keeps Outlook's category list and the categories the database knows in step with the tags
    /// items carry: a tag from the server becomes an Outlook category, a new Outlook category is
    /// recorded so that its name goes to the server once.
    /// </summary>
    public static class CategoryManager
    {
        private static readonly object m_locker = new object();

        /// <summary>
        /// Adds the server's tag to Outlook's categories and to the database when either lacks it.
        /// </summary>
        public static void AddCategoryFromServer(string tag)
        {
            lock (m_locker)
            {
                Dictionary<string, Outlook.OlCategoryColor> outlookCategories = RootObjectsManagerOOM.Instance.Loader.GetCategories();
                if (outlookCategories != null && !outlookCategories.ContainsKey(tag))
                {
                    RootObjectsManagerOOM.Instance.Loader.AddCategory(tag, Outlook.OlCategoryColor.olCategoryColorNone);
                }
                Dictionary<string, Category> known = RootObjectsManagerOOM.Instance.Database.GetCategories();
                if (known != null && !known.ContainsKey(tag))
                {
                    RootObjectsManagerOOM.Instance.Database.AddCategory(new Category { Name = tag, OutlookColor = ((int)Outlook.OlCategoryColor.olCategoryColorNone).ToString() });
                }
            }
        }

        /// <summary>
        /// Records a tag found on an Outlook item; true only when the database did not know it yet.
        /// </summary>
        public static bool AddCategoryFromOutlook(string tag)
        {
            lock (m_locker)
            {
                Dictionary<string, Category> known = RootObjectsManagerOOM.Instance.Database.GetCategories();
                if (known == null || known.ContainsKey(tag))
                {
                    return false;
                }
                Outlook.OlCategoryColor color = Outlook.OlCategoryColor.olCategoryColorNone;
                Dictionary<string, Outlook.OlCategoryColor> outlookCategories = RootObjectsManagerOOM.Instance.Loader.GetCategories();
                if (outlookCategories != null)
                {
                    outlookCategories.TryGetValue(tag, out color);
                }
                return RootObjectsManagerOOM.Instance.Database.AddCategory(new Category { Name = tag, OutlookColor = ((int)color).ToString() });
            }
        }
    }
}
