/*
 * Identifier whose Type is always "hwguid"; the value is stored unchanged by UidIdentifier.
 */
namespace OutlookConnectorLicense.Core
{
    public class HwGuidIdentifier : UidIdentifier
    {
        public override string Type
        {
            get { return "hwguid"; }
        }

        public HwGuidIdentifier(string value) : base(value)
        {

        }
    }
}
