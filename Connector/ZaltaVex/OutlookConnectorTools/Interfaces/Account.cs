using Microsoft.Office.Interop.Outlook;
using Zaltavex.OutlookConnectorTools.Account;

namespace ZaltaVex.OutlookConnectorTools.Interfaces
{
    /// <summary>
    /// One mail account of the Outlook profile: the POP3 and SMTP settings the add-in points at
    /// its local servers, and the folders mail is delivered to. Setters change the record in
    /// memory; Save writes it to the profile.
    /// </summary>
    public interface Account
    {
        OlAccountType AccountType { get; }
        string ProfileName { get; }
        string AccountName { get; set; }
        string DeliveryFolderID { get; set; }
        string POP3Name { get; set; }
        int POP3Port { get; set; }
        bool POP3RememberPassword { get; set; }
        string POP3Password { get; set; }
        string SMTPName { get; set; }
        string SMTPServer { get; set; }
        int SMTPPort { get; set; }
        AccSecureType SMTPSecureConnection { get; set; }
        AccAuthType SMTPServerAuthenticationType { get; set; }
        string SMTPPassword { get; set; }
        void Save();
    }
}
