namespace Zaltavex.OutlookConnectorObjects.Objects
{
    /// <summary>
    /// A tag known both as a server tag colour and as an Outlook category colour.
    /// </summary>
    public class Category
    {
        public string Name { get; set; }
        public string ServerColor { get; set; }
        public string OutlookColor { get; set; }
    }
}
