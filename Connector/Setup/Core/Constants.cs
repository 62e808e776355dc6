/*
 * Holds shared text values for setup (product names, vendor details and two literal names) as
 * public static fields that code can read and also reassign.
 */
namespace Setup.Core
{
    public static class Constants
    {
        public static string FullSyncName = "ZaltaVex Outlook Sync";
        public static string ShortSyncName = "Outlook Sync";
        public static string CompanyName = "ZaltaVex Ltd";
        public static string CompanyWebPage = "http://www.vendor.example";
        public static string BuildYear = "2026";
        public static string LocalMachine = @"LocalMachine";
        public static string CurrentUser = @"CurrentUser";
    }
}
