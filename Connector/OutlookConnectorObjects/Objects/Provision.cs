namespace Zaltavex.OutlookConnectorObjects.Objects
{
    /// <summary>
    /// A setting the server pushes (name, value, the server's timestamp and its mode).
    /// </summary>
    public class Provision
    {
        public string Name { get; private set; }
        public string Value { get; private set; }
        public string Timestamp { get; private set; }
        public string Mode { get; private set; }

        public Provision(string name, string value, string timestamp, string mode)
        {
            Name = name;
            Value = value;
            Timestamp = timestamp;
            Mode = mode;
        }
    }
}
