/*
 * Save scopes returned by View.SaveOption. The members take the implicit values 0 to 2 in the
 * order declared, so reordering them would change which COM value each one matches.
 */
namespace Microsoft.Office.Interop.Outlook
{
    using System.Runtime.InteropServices;

    [TypeIdentifier("00062fff-0000-0000-c000-000000000046", "Microsoft.Office.Interop.Outlook.OlViewSaveOption"), System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.NamingRules", "SA1302:InterfaceNamesMustBeginWithIPrefix", Justification = "Reviewed.")]
    public enum OlViewSaveOption
    {
        olViewSaveOptionThisFolderEveryone,
        olViewSaveOptionThisFolderOnlyMe,
        olViewSaveOptionAllFoldersOfType
    }
}
