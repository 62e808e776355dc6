/*
 * Finds the file path of the Outlook session's default store and can log details of every store
 * first. The parameterless overload calls the logging overload with logging turned off. The
 * Outlook application comes from RootObjectsManagerOOM.Instance. Any failure is logged and
 * produces an empty string.
 */
using System;
using Microsoft.Office.Interop.Outlook;
using Zaltavex.OutlookConnectorAddIn.Sessions;
using Application = Microsoft.Office.Interop.Outlook.Application;
using Exception = System.Exception;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// Provides access to Outlook store information.
    /// </summary>
    public static class OutlookAccessOOM
    {
        /// <summary>
        /// Gets the PST path.
        /// </summary>
        /// <returns>System.String.</returns>
        public static string GetPSTPath()
        {
            return GetPSTPath(false);
        }
        public static string GetPSTPath(bool log)
        {
            string result = string.Empty;
                
            Application outlookApplication = RootObjectsManagerOOM.Instance.Application;

            try
            {
                var stores = outlookApplication.Session.Stores;
                // With log set, each store's details are written at debug priority. A store whose
                // properties throw is logged and skipped, so one failing store does not stop the
                // listing.
                if(log)
                {
                    GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority, string.Format(
                    "[PST PATH] Store count: {0}", stores.Count));

                    foreach (Store store in stores)
                    {
                        if (store == null)
                            continue;
                        try
                        {
                            GarviTra.Log.Logger.Instance.WriteLog(GarviTra.Log.LogLevel.DebugPriority, string.Format(
                            "[PST PATH] Store is default: {0} (EID: {1}), kind: {2}. This store's PST path : {3}",
                            store.IsDataFileStore, store.StoreID, store.GetType().Name, store.FilePath));
                        }
                        catch (Exception ex)
                        {
                            GarviTra.Log.Logger.Instance.WriteException("Store", ex);
                        }
                    }
                }

                // Gets the default PST store file location
                Store defaultStore = outlookApplication.Session.DefaultStore;

                try
                {
                    // FilePath is read only when the store's runtime type reports ANSI or Unicode
                    // string formatting; otherwise the result stays empty.
                    if (defaultStore.GetType().IsAnsiClass || defaultStore.GetType().IsUnicodeClass)
                    {
                        result = defaultStore.FilePath;
                    }
                }
                finally
                {
                    // The default store is released even when reading FilePath throws; that
                    // exception still reaches the outer catch.
                    if (defaultStore != null && System.Runtime.InteropServices.Marshal.IsComObject(defaultStore))
                    {
                        System.Runtime.InteropServices.Marshal.ReleaseComObject(defaultStore);
                        defaultStore = null;
                    }
                }
            }
            catch (Exception e)
            {
                // Errors from Session, Stores or DefaultStore are logged here, and the empty
                // string is returned.
                GarviTra.Log.Logger.Instance.WriteException("GetPSTPath", e);
            }
            return result;
        }
    }
}
