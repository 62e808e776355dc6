using System;
using System.Net;
using Zaltavex.GarviTra.Log;
using System.Text.RegularExpressions;
using Zaltavex.GarviTra.Parsers;
using Setup.Core;
using Zaltavex.OutlookConnectorStorage;

namespace Zaltavex.OutlookConnectorCore.Core.Items.Supportive
{
    /// <summary>
    /// Performs shared folder subscription and unsubscription
    /// </summary>
    public class Subscriber
    {
        /// <summary>
        /// Operations which can be performed by this class
        /// </summary>
        public enum Operation
        {
            Subscribe, Unsubscribe
        }

        [Flags]
        private enum GWR
        {
            GWR_Owner = 0x1,
            GWR_Write = 0x2,
            GWR_Admin = 0x4,
            GWR_Delete = 0x8,
            GWR_Modify = 0x10,
            GWR_FolderLookup = 0x20,
            GWR_FolderRead = 0x40,
            GWR_FolderWrite = 0x80,
            GWR_FolderDelete = 0x100,
            GWR_KeepMask = 0x200,
            GWR_PostMask = 0x400,
            GWR_ExpungeMask = 0x800,
        }

        /// <summary>
        /// Structure for details
        /// </summary>
        public struct Details
        {
            /// <summary>
            /// User whose folders we are trying to access
            /// </summary>
            public string User;

            /// <summary>
            /// Folder we tried to access
            /// </summary>
            public string Folder;

            /// <summary>
            /// Items sharing rights in case of unsuccessful attempt
            /// </summary>
            public string ItemsRights;

            /// <summary>
            /// Folder sharing rights in case of unsuccessful attempt
            /// </summary>
            public string FolderRights;

            /// <summary>
            /// Whether or not sharing is made via SSL
            /// </summary>
            public bool Ssl;
        }

        private const string c_subscribe = "subscribe";
        private const string c_unsubscribe = "unsubscribe";
        /// <summary>
        /// Each pattern takes the first quoted attribute of that name anywhere in the header; the
        /// lazy quantifiers stop at the first closing quote.
        /// </summary>
        private static Regex RgxMethod = new Regex("method=\"(?<METHOD>[a-zA-Z]+?)\"");
        private static Regex RgxFolder = new Regex("folder=\"(?<FOLDER>.+?)\"");
        private static Regex RgxUser = new Regex("user=\"(?<USER>.+?)\"");
        private static Regex RgxRight = new Regex("right=\"(?<RIGHT>.+?)\"");
        private static Regex RgxUrl = new Regex("url=\"(?<URL>.+?)\"");

        /// <summary>
        /// Performs a subscribe operation with our server
        /// </summary>
        /// <param name="user">User whose folders we want to subscribe</param>
        /// <param name="folder">Folder we to subscribe</param>
        /// <param name="useSsl">True if SSL should be used</param>
        /// <param name="operation">Whether subscribe or unsubscribe should be done</param>
        /// <returns>True if operation went OK</returns>
        public static bool PerformSubscribe(string user, string folder, bool useSsl, Operation operation)
        {
	        bool retval = false;

	        try
	        {
		        // Send request to the server
		        using (WebClient wc = new WebClient())
		        {
			        // Argument {4} is the operation word and {2}, {3} the encoded user and folder,
			        // so the order of the format arguments differs from their placeholder numbers.
			        string url = string.Format("http{0}://{1}/webmail/request/?method={4}&user={2}&folder={3}", useSsl ? "s" : "", ConnectorSettings.Instance.Hostname, Conversions.SafeURLEncode(user), Conversions.SafeURLEncode(folder), AssignOperationCommand(operation));

			        // Authenticates with the connector's own email and password.
			        wc.Credentials = new NetworkCredential(ConnectorSettings.Instance.Email, ConnectorSettings.Instance.Password);
			        // Just discard response
			        byte[] data = wc.DownloadData(url);
			        // Any completed download counts as success; the response body is not
			        // inspected.
			        retval = true;
		        }
	        }
	        catch (Exception ex)
	        {
		        Logger.Instance.WriteLog(LogLevel.Error, string.Format("Unable to complete subscription {0}", ex.Message));
		        retval = false;
	        }

	        return retval;
        }

        /// <summary>
        /// Assigns a parameter to the given operation
        /// </summary>
        /// <param name="operation">Type of the operation</param>
        /// <returns>The parameter if any</returns>
        private static string AssignOperationCommand(Operation operation)
        {
	        string op = null;

	        switch (operation)
	        {
		        case Operation.Subscribe:
			        op = c_subscribe;
			        break;
		        case Operation.Unsubscribe:
			        op = c_unsubscribe;
			        break;
	        }

	        // An operation value outside the enum yields null, which makes the method parameter
	        // empty in the URL.
	        return op;
        }

        /// <summary>
        /// Checks if the mail which was just opened was sent for this connector and if it is, the message is customized
        /// </summary>
        /// <param name="header">Header to check</param>
        /// <param name="details">Details extracted from the header</param>
        /// <returns>True if message was sent for us, otherwise false</returns>
        public static bool ParseHeader(string header, out Details details)
        {
	        bool retval = true;

	        details = new Details();

	        try
	        {
		        // Headers over 65535 characters are rejected before any regex runs.
		        if (header.Length > 65535)
		        {
			        return false;
		        }

		        Match match = RgxUser.Match(header);

		        // retval accumulates with &=, so one missing attribute makes the result false
		        // while the later fields are still parsed.
		        if (retval &= match.Success)
		        {
			        details.User = match.Groups["USER"].Value;
		        }

		        match = RgxFolder.Match(header);

		        if (retval &= match.Success)
		        {
			        details.Folder = Conversions.SafeURLDecode(match.Groups["FOLDER"].Value);
		        }

		        match = RgxRight.Match(header);

		        if ((retval &= match.Success))
		        {
			        // A non-numeric right keeps the match successful but leaves both rights
			        // strings unset.
			        if(int.TryParse(match.Groups["RIGHT"].Value, out int right))
			        {
				        // Folder
				        if ((right & 0x40) == 0x40)
				        {
					        details.FolderRights += AddCommaText(details.FolderRights, Localizer.Instance.GetText("AR_CBF_READ", false));
				        }

				        if ((right & 0x80) == 0x80)
				        {
					        details.FolderRights += AddCommaText(details.FolderRights, Localizer.Instance.GetText("AR_CBF_WRITE", false));
				        }

				        if ((right & 0x100) == 0x100)
				        {
					        details.FolderRights += AddCommaText(details.FolderRights, Localizer.Instance.GetText("AR_CBF_DELETE", false));
				        }

				        // Items
				        if ((right & 0x08) == 0x08)
				        {
					        details.ItemsRights += AddCommaText(details.ItemsRights, Localizer.Instance.GetText("AR_CB_DELETE", false));
				        }

				        if ((right & 0x10) == 0x10)
				        {
					        details.ItemsRights += AddCommaText(details.ItemsRights, Localizer.Instance.GetText("AR_CB_MODIFY", false));
				        }

				        if ((right & 0x02) == 0x02)
				        {
					        details.ItemsRights += AddCommaText(details.ItemsRights, Localizer.Instance.GetText("AR_CB_WRITE", false));
				        }

				        if ((right & 0x20) == 0x20)
				        {
					        details.ItemsRights += AddCommaText(details.ItemsRights, Localizer.Instance.GetText("AR_CB_READ", false));
				        }

				        if ((right & 0x04) == 0x04)
				        {
					        details.ItemsRights += AddCommaText(details.ItemsRights, Localizer.Instance.GetText("AR_CB_ADMIN", false));
				        }

				        // The group label is prefixed even when no bit matched, which leaves only
				        // the label.
				        details.FolderRights = string.Format("{0} {1}", Setup.Core.Tools.Colon(Localizer.Instance.GetText("AR_GB_FOLDERS", false)), details.FolderRights);
				        details.ItemsRights = string.Format("{0} {1}", Setup.Core.Tools.Colon(Localizer.Instance.GetText("AR_GB_ITEMS", false)), details.ItemsRights);
			        }
		        }

		        match = RgxUrl.Match(header);

		        if (retval &= match.Success)
		        {
			        string url = match.Groups["URL"].Value;
			        // The comparison is culture-sensitive and case-sensitive, so "HTTPS" does not
			        // set Ssl.
			        details.Ssl = url.StartsWith("https");
		        }
	        }
	        catch (Exception ex)
	        {
		        Logger.Instance.WriteException("Unable to parse header", ex);
		        retval = false;
	        }

	        return retval;
        }

        private static string AddCommaText(string text, string addText)
        {
	        // Returns only the separator and new text; the caller appends it, giving "A, B" from
	        // "A" and "B".
	        return string.Format("{0}{1}", string.IsNullOrEmpty(text) ? "" : ", ", addText);
        }
    }
}
