/*
 * View kinds returned by View.ViewType. The eight members are numbered 0 to 7 in the order
 * declared, so inserting or reordering members shifts the values matched against COM.
 */
namespace Microsoft.Office.Interop.Outlook
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlViewType"), System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.NamingRules", "SA1302:InterfaceNamesMustBeginWithIPrefix", Justification = "Reviewed.")]
    public enum OlViewType
    {
        olTableView,
        olCardView,
        olCalendarView,
        olIconView,
        olTimelineView,
        olBusinessCardView,
        olDailyTaskListView,
        olPeopleView
    }
}
