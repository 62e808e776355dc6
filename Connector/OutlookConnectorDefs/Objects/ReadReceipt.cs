namespace Zaltavex.OutlookConnectorDefs.Objects
{
    /// <summary>
    /// A read receipt waiting to be sent for the item EntryId: Sender (the user) sends it to
    /// Recipient, who asked for it; EmailSubject is the read mail's subject, Subject and Text those
    /// of the receipt.
    /// </summary>
    public class ReadReceipt
    {
        public string Sender { get; private set; }
        public string Recipient { get; private set; }
        public string EmailSubject { get; private set; }
        public string Subject { get; private set; }
        public string Text { get; private set; }
        public string EntryId { get; private set; }

        public ReadReceipt(string sender, string recipient, string emailSubject, string subject, string text, string entryId)
        {
            Sender = sender;
            Recipient = recipient;
            EmailSubject = emailSubject;
            Subject = subject;
            Text = text;
            EntryId = entryId;
        }
    }
}
