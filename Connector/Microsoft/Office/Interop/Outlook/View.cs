/*
 * Outlook view interface reached through COM, whose members the runtime implements by calling each
 * dispatch ID. Name is the default member and the dispatch default property, and it is marshalled
 * as a BSTR like XML. Both can be set, while SaveOption, Standard and ViewType are read-only and
 * return the enums declared alongside.
 */
namespace Microsoft.Office.Interop.Outlook
{    
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ComImport with TypeIdentifier lets this embedded copy be matched by its GUID with the same
    /// interface in other assemblies, so the GUID must not change.
    /// </summary>
    [ComImport, Guid("00063095-0000-0000-C000-000000000046"), System.Diagnostics.CodeAnalysis.SuppressMessage("StyleCop.CSharp.NamingRules", "SA1302:InterfaceNamesMustBeginWithIPrefix", Justification = "Reviewed."), TypeLibType(TypeLibTypeFlags.FLicensed | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), DefaultMember("Name"), TypeIdentifier]
    public interface View
    {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0)] set; }

        [DispId(0xFA3F)]
        OlViewSaveOption SaveOption { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0xFA3F)] get; }

        [DispId(0xFA3E)]
        bool Standard { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0xFA3E)] get; }

        [DispId(0x194)]
        OlViewType ViewType { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0x194)] get; }

        [DispId(0xFA3C)]
        string XML { [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0xFA3C)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime), DispId(0xFA3C)] set; }

        /// <summary>
        /// Save and Apply are called by FolderSync when it restores a folder's stored view.
        /// </summary>
        void Save();

        /// <summary>
        /// Failing COM calls on these methods surface as exceptions.
        /// </summary>
        void Apply();
    }
}
