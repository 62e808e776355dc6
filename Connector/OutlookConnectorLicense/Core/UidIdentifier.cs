/*
 * Base for identifiers that pair a fixed Type string from each subclass with a read-only value.
 */
namespace OutlookConnectorLicense.Core
{
    public abstract class UidIdentifier
    {
        public abstract string Type { get; }

        public string Value { get; }

        protected UidIdentifier(string value)
        {
            this.Value = value;
        }
    }
}
