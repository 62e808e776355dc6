// Stand-in for Office's shared library (office.dll): the two ribbon types an Outlook add-in implements and
// receives. Outlook asks an add-in that implements IRibbonExtensibility for its ribbon XML and calls the
// callbacks the XML names with the IRibbonControl that was used.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }

        /// <summary>The window the control belongs to: for the explorer's ribbon, the Explorer.</summary>
        object Context { get; }

        string Tag { get; }
    }
}
