/*
 * Shared naming and branding strings for setup, plus the two scope names LocalMachine and
 * CurrentUser, kept as static fields that other setup code reads directly.
 */
namespace Setup.Core
{
    public static class Constants
    {
        public static string FullSyncName = "ZaltaVex Outlook Sync";
        public static string ShortSyncName = "Outlook Sync";
        public static string CompanyName = "ZaltaVex Ltd";
        public static string CompanyWebPage = "http://www.zaltavex.com";
        public static string BuildYear = "2026";
        public static string LocalMachine = "LocalMachine";
        public static string CurrentUser = "CurrentUser";
    }
}
