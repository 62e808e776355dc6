using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorDefs.Enums;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    /// <summary>
    /// Class is containig methods and structures for work with MAPI
    /// </summary>
    class MAPIMethods
    {
        #region Constants

        public static Guid CLSID_IConverterSession = new Guid("4e3a7680-b77a-11d0-9da5-00c04fd65685");
        public static Guid IID_IConverterSession = new Guid("4b401570-b77b-11d0-9da5-00c04fd65685");

        public static Guid guidIMAPIProp = new Guid("00020303-0000-0000-C000-000000000046");

        public const string IID_IMAPIFolder = "0002030C-0000-0000-C000-000000000046";
        public const string IID_IMAPIContainer = "0002030B-0000-0000-C000-000000000046";

        public static Guid IID_IMessage = new Guid("00020307-0000-0000-C000-000000000046");

        #endregion

        #region interfaces

        /// <summary>
        /// Members of an IUnknown-based COM interface are called by vtable slot, so declaration
        /// order must match the native interface exactly; the placeholder methods only hold slots
        /// and must not be removed or reordered.
        /// </summary>
        [ComImport]
        [Guid("4B401570-B77B-11D0-9DA5-00C04FD65685")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IConverterSession
        {
            /// <summary>
            /// PreserveSig makes every method return the raw HRESULT instead of throwing, so
            /// callers must check the returned value themselves.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder0();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint SetEncoding([In, MarshalAs(UnmanagedType.I4)] ENCODINGTYPE DispId);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder1();

            /// <summary>
            /// The message is filled in place by the converter, so it must already be created, for
            /// example through IMAPIFolder.CreateMessage, before this call.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint MIMEToMAPI([In, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pstm, [Out, MarshalAs(UnmanagedType.Interface)] IMessage pmsg, object pszSrcSrv, MIMETOMAPIFLAGS ulFlags);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint MAPIToMIMEStm([In, MarshalAs(UnmanagedType.Interface)] IMessage pmsg, [Out, MarshalAs(UnmanagedType.Interface)] System.Runtime.InteropServices.ComTypes.IStream pstm, MAPITOMIMEFLAGS ulFlags);
            
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder2();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder3();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder4();

            /// <summary>
            /// Slot order here also matters; moving this above the placeholders would call a
            /// different native method.
            /// </summary>
            [MethodImpl(MethodImplOptions.PreserveSig)]
            int SetTextWrapping(bool fWrapText, uint ulWrapWidth);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint SetSaveFormat([In, MarshalAs(UnmanagedType.I4)] MIMESAVETYPE mstSaveFormat);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder5();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            int Placeholder6();
        }

        /// <summary>
        /// Not all functions from IMAPIContainer class are needed. It's only needed for some operations with folders
        /// </summary>
        [ComImport, ComVisible(false), Guid(IID_IMAPIFolder), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMAPIFolder : IMAPIContainer
        {
            /// <summary>
            /// A COM interface's own members start right after IUnknown, whatever it derives from,
            /// so these placeholders hold the slots of IMAPIProp (GetLastError to GetIDsFromNames)
            /// and IMAPIContainer (GetContentsTable to GetSearchCriteria) before CreateMessage;
            /// adding folder methods means keeping the native order.
            /// </summary>
            void Placeholder3();
            void Placeholder4();
            void Placeholder5();
            void Placeholder6();
            void Placeholder7();
            void Placeholder8();
            void Placeholder9();
            void Placeholder10();
            void Placeholder11();
            void Placeholder12();
            void Placeholder13();
            void Placeholder14();
            void Placeholder15();
            void Placeholder16();
            void Placeholder17();
            void Placeholder18();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            [return: MarshalAs(UnmanagedType.I4)]
            int CreateMessage(IntPtr interf, //LPPMAPIFOLDER lpInterface,
                uint uFlags,
                [MarshalAs(UnmanagedType.Interface)] ref IMessage pMsg);
        }

        /// <summary>
        /// MAPIContainer used for creating messages and operations with folders.
        /// We need only some methods from MAPIContainer interface.
        /// </summary>
        [ComImport, ComVisible(false), Guid(IID_IMAPIContainer), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IMAPIContainer : IMAPIProp
        {
        }

        /// <summary>
        /// IMAPIProp used for real operations with messages. SaveChanges and GetProps functions are needed
        /// </summary>
        [ComImport, ComVisible(false), Guid("00020303-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMAPIProp
        {
            /// <summary>
            /// The members sit in the native order after IUnknown: GetLastError, SaveChanges,
            /// GetProps, GetPropList, OpenProperty, SetProps; the placeholders hold the slots of
            /// the ones not called.
            /// </summary>
            void Placeholder0();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint SaveChanges([In, MarshalAs(UnmanagedType.I4)] uint uFlags);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint GetProps([In, MarshalAs(UnmanagedType.SysInt)] IntPtr lpPropArray, [In, MarshalAs(UnmanagedType.I4)] uint ulFlags, [Out, MarshalAs(UnmanagedType.I4)] out uint lpcValues, [Out, MarshalAs(UnmanagedType.SysInt)] out IntPtr lppPropArray);

            void Placeholder1();
            void Placeholder2();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint SetProps([In, MarshalAs(UnmanagedType.I4)] uint cValues, [In, MarshalAs(UnmanagedType.SysInt)] IntPtr lpPropArray, [Out, MarshalAs(UnmanagedType.SysInt)] IntPtr lppProblems);
        }

        /// <summary>
        /// IMessage interface consists of IMAPIProp methods + SetReadFlag and SubmitMesssage methods
        /// </summary>
        [ComImport, ComVisible(true), Guid("00020307-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMessage : IMAPIProp
        {
            /// <summary>
            /// A COM interface's own members start right after IUnknown, so these placeholders hold
            /// the slots of IMAPIProp (GetLastError to GetIDsFromNames) and of GetAttachmentTable to
            /// ModifyRecipients; SubmitMessage and SetReadFlag follow in the native order and give
            /// back the raw HRESULT.
            /// </summary>
            void Placeholder3();
            void Placeholder4();
            void Placeholder5();
            void Placeholder6();
            void Placeholder7();
            void Placeholder8();
            void Placeholder9();
            void Placeholder10();
            void Placeholder11();
            void Placeholder12();
            void Placeholder13();
            void Placeholder14();
            void Placeholder15();
            void Placeholder16();
            void Placeholder17();
            void Placeholder18();
            void Placeholder19();

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint SubmitMessage([In, MarshalAs(UnmanagedType.U4)] uint ulFlags);

            [MethodImpl(MethodImplOptions.PreserveSig)]
            uint SetReadFlag([In, MarshalAs(UnmanagedType.U4)] uint ulFlags);
        }

        #endregion

        /// <summary>
        /// A new wrapper is returned on every read, chosen by the Outlook bitness recorded in
        /// settings, so the import matching the loaded MAPI library is used.
        /// </summary>
        public static IMapi MAPI
        {
            get
            {
                if (ConnectorSettings.Instance.RuntimeOutlookBitVersion == OutlookBitVersion.x64)
                {
                    return new MAPI32Import64();
                }
                else
                {
                    return new MAPI32Import32();
                }
            }
        }
    }
}
