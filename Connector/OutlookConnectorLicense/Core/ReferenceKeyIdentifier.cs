/*
 * Identifier whose Type is always "referencekey"; the value is stored unchanged by UidIdentifier.
 */
namespace OutlookConnectorLicense.Core
{
    public class ReferenceKeyIdentifier : UidIdentifier
    {
        public override string Type
        {
            get { return "referencekey"; }
        }

        public ReferenceKeyIdentifier(string value) : base(value)
        {

        }
    }
}
