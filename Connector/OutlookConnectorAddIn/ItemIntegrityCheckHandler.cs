namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// Raised by ItemManager.ItemExpired when an ignored item's entry expires unconfirmed.
    /// </summary>
    public delegate void ItemIntegrityCheckHandler(object sender, ItemIntegrityCheckEventArgs e);
}
