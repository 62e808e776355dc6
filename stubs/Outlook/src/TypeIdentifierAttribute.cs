// Stand-in for Outlook. In the real Outlook interop assembly View, OlViewType and OlViewSaveOption are the
// canonical types; the first commit's copies carry [TypeIdentifier] (embedded type marks). This attribute of the
// same name in this namespace takes that mark here, so the three types build as ordinary types of this
// stand-in assembly and callers see them (a compiler hides types that carry the system's mark).
namespace Microsoft.Office.Interop.Outlook
{
    [System.AttributeUsage(System.AttributeTargets.Interface | System.AttributeTargets.Enum)]
    public sealed class TypeIdentifierAttribute : System.Attribute
    {
        public TypeIdentifierAttribute()
        {
        }

        public TypeIdentifierAttribute(string scope, string identifier)
        {
        }
    }
}
