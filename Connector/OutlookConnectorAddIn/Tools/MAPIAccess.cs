/*
 * Converts Outlook mail, meeting and post items to and from MIME text, and reads or writes single
 * MAPI properties on an item's MAPIOBJECT. For COM objects, each property call wraps its work in
 * MAPIInitialize and MAPIUninitialize, gets IMAPIProp through QueryInterface, and marshals an
 * SPropValue by hand in unmanaged memory. MIME conversion of COM objects uses an IConverterSession
 * created from its CLSID and exchanges data through a ManagedIStream. Objects that are not COM
 * objects go to the StandIn types instead. MAPI32Import32 and MAPI32Import64 provide the native
 * entry points behind MAPIMethods.MAPI and differ only in the export names they bind.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Zaltavex.GarviTra.Log;
using System.Security.Permissions;
using System.Security;
using System.IO;
using Zaltavex.OutlookConnectorStorage;
using Zaltavex.OutlookConnectorDefs.Configuration;
using StandIn = Microsoft.Office.Interop.Outlook.StandIn;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    public class MAPIAccess
    {
        /// <summary>
        /// Input property value as passed to HrSetOneProp: the tag sits at offset 0 and the value
        /// union starts at offset 8, so offset 4 is padding. Numbers are stored in Value itself;
        /// strings and binary data are stored as a pointer to memory that SetPropValue allocates.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct SPropValueIn
        {
            [FieldOffset(0)]
            public UInt32 propTag;
            /// <summary>
            /// As an IntPtr, Value fills all 8 bytes of the union in a 64-bit process but only the
            /// low 4 bytes in a 32-bit one.
            /// </summary>
            [FieldOffset(8)]
            public IntPtr Value;
        }

        /// <summary>
        /// Output property value: dwAlignPad overlays the tag, and the value is read as 8 bytes
        /// starting at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct SPropValueOut
        {
            [FieldOffset(0)]
            public UInt32 ulPropTag;
            [FieldOffset(0)]
            public UInt32 dwAlignPad;
            /// <summary>
            /// Read as one Int64 so the same field can serve as a pointer in either process size;
            /// GetProperty masks it down in 32-bit processes.
            /// </summary>
            [FieldOffset(8)]
            public Int64 Value;
        }

        #region KEEP_OPEN

        const uint KEEP_OPEN_READWRITE = 0x00000002;
        const uint FORCE_SAVE = 0x00000004;

        #endregion

        public MAPIAccess() { }

        /// <summary>
        /// Returns MIME text for a MailItem or MeetingItem and an empty string for any other
        /// object, including null, since both type tests fail for null. A failed conversion is
        /// logged inside ImportMAPItoMIME and also yields an empty string.
        /// </summary>
        public static string Export(object item)
        {
            string retVal = string.Empty;
            if (item is MailItem)
            {
                MailItem mail = item as MailItem;
                retVal = ImportMAPItoMIME(mail.MAPIOBJECT);
            }
            else if (item is MeetingItem)
            {
                MeetingItem meeting = item as MeetingItem;
                retVal = ImportMAPItoMIME(meeting.MAPIOBJECT);
            }

            return retVal;
        }

        /// <summary>
        /// Replaces the content of a mail, meeting or post item with the MIME file at fileName.
        /// Returns false for any other type and whenever reading or conversion fails.
        /// </summary>
        public static bool Import(object item, string fileName)
        {
            if (item is MailItem)
            {
                MailItem mail = item as MailItem;
                if (ImportMIMEToMAPI(mail.MAPIOBJECT, fileName))
                {
                    return true;
                }
            }
            else if (item is MeetingItem)
            {
                MeetingItem meeting = item as MeetingItem;
                if (ImportMIMEToMAPI(meeting.MAPIOBJECT, fileName))
                {
                    return true;
                }
            }
            else if (item is PostItem)
            {
                PostItem post = item as PostItem;
                if (ImportMIMEToMAPI(post.MAPIOBJECT, fileName))
                {
                    return true;
                }
            }
            return false;
        }

        #region set get property ex

        /// <summary>
        /// Writes one property and returns true on success. A null item fails at once, and an
        /// object that is not a COM object goes to the StandIn property accessor. A COM object gets
        /// a hand-built SPropValue passed to HrSetOneProp, and every failure on that path is logged
        /// or caught and returned as false instead of an exception.
        /// </summary>
        public static bool SetProperty(object item, PropTags propertyTag, object propertyValue)
        {
            IntPtr iUnknown = IntPtr.Zero;
            IntPtr imapiIProp = IntPtr.Zero;
            SPropValueIn value;
            IntPtr valueIn = IntPtr.Zero;
            if (item == null)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("MAPIOBJECT is empty"));
                return false;
            }
            // The tag is written as eight uppercase hex digits after the proptag namespace, so tag
            // 0x0037001F becomes .../proptag/0x0037001F. This branch sits outside the try, so its
            // exceptions reach the caller; it returns true as soon as the call returns.
            if (!Marshal.IsComObject(item))
            {
                var mapi = (StandIn.MapiObject)item;
                StandIn.ItemBase.Wrap(mapi.Profile, mapi.Data).PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x" + ((uint)propertyTag).ToString("X8"), propertyValue);
                return true;
            }
            try
            {
                // MAPI stays initialized only for this call. The finally block uninitializes it on
                // every exit after this point, including the early returns below.
                MAPIMethods.MAPI.MAPIInitializeMapi(IntPtr.Zero);
                // GetIUnknownForObject adds one reference and QueryInterface adds another for
                // imapiIProp; the finally block releases both.
                iUnknown = Marshal.GetIUnknownForObject(item);
                int errorCode = Marshal.QueryInterface(iUnknown,
                    ref MAPIMethods.guidIMAPIProp, out imapiIProp);
                if (errorCode != 0)
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("Cannot receive IMAPIProp: {0}", errorCode));
                    return false;
                }
                if (imapiIProp == IntPtr.Zero)
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("imapiIProp is zero"));
                    return false;
                }

                value = new SPropValueIn();
                value.propTag = (uint)propertyTag;
                value.Value = SetPropValue(propertyValue);
                // The extra IntPtr.Size makes room for an SBinary, whose pointer follows the
                // count. A 64-bit process needs 24 bytes (count at 8, pointer at 16) beyond a
                // 16-byte struct size; a 32-bit process needs 16 bytes (count at 8, pointer at 12)
                // beyond a 12-byte one.
                valueIn = Marshal.AllocHGlobal(Marshal.SizeOf(value) + IntPtr.Size);
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to free.
                Marshal.StructureToPtr(value, valueIn, false);
                if (propertyValue is byte[])
                {
                    // A binary value is an SBinary: the byte count, then the pointer after it.
                    Marshal.WriteInt32(valueIn, 8, ((byte[])propertyValue).Length);
                    Marshal.WriteIntPtr(valueIn, 8 + IntPtr.Size, value.Value);
                }
                int hResult = MAPIMethods.MAPI.HrSetOnePropMapi(imapiIProp, valueIn);
                // Strings and byte arrays are the only types for which SetPropValue allocated
                // unmanaged memory; the other types carry their value in the pointer itself and
                // must not be freed. The free happens before the result check, so failed calls
                // release the memory too.
                if (propertyValue is string || propertyValue is byte[])
                {
                    Marshal.FreeHGlobal(value.Value);
                }
                // Any nonzero HRESULT counts as failure and is returned without being logged.
                if (hResult != 0)
                {
                    return false;
                }
            }
            catch (System.Exception mistake)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Cannot set proprty {0}: {1}", propertyTag.ToString(), mistake.Message));
                return false;
            }
            finally
            {
                // Cleanup runs in reverse order of acquisition: first the SPropValue block, then
                // the two interface references, then MAPI itself.
                if (valueIn != IntPtr.Zero) Marshal.FreeHGlobal(valueIn);
                if (imapiIProp != IntPtr.Zero) Marshal.Release(imapiIProp);
                if (iUnknown != IntPtr.Zero) Marshal.Release(iUnknown);
                MAPIMethods.MAPI.MAPIUninitializeMapi();
            }

            return true;
        }

        /// <summary>
        /// Same steps as the PropTags overload but with a raw numeric tag. Only its low 32 bits are
        /// used, so 0x10037001F is sent as 0x0037001F.
        /// </summary>
        public static bool SetProperty(object item, long propertyId, object propertyValue)
        {
            IntPtr iUnknown = IntPtr.Zero;
            IntPtr imapiIProp = IntPtr.Zero;
            SPropValueIn value;
            IntPtr valueIn = IntPtr.Zero;
            if (item == null)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("MAPIOBJECT is empty"));
                return false;
            }
            if (!Marshal.IsComObject(item))
            {
                var mapi = (StandIn.MapiObject)item;
                StandIn.ItemBase.Wrap(mapi.Profile, mapi.Data).PropertyAccessor.SetProperty("http://schemas.microsoft.com/mapi/proptag/0x" + ((uint)propertyId).ToString("X8"), propertyValue);
                return true;
            }
            try
            {
                MAPIMethods.MAPI.MAPIInitializeMapi(IntPtr.Zero);
                iUnknown = Marshal.GetIUnknownForObject(item);
                int errorCode = Marshal.QueryInterface(iUnknown,
                    ref MAPIMethods.guidIMAPIProp, out imapiIProp);
                if (errorCode != 0)
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("Cannot receive IMAPIProp: {0}", errorCode));
                    return false;
                }
                if (imapiIProp == IntPtr.Zero)
                {
                    Logger.Instance.WriteLog(LogLevel.Error, string.Format("imapiIProp is zero"));
                    return false;
                }

                value = new SPropValueIn();
                value.propTag = (uint)propertyId;
                value.Value = SetPropValue(propertyValue);
                valueIn = Marshal.AllocHGlobal(Marshal.SizeOf(value) + IntPtr.Size);
                Marshal.StructureToPtr(value, valueIn, false);
                if (propertyValue is byte[])
                {
                    Marshal.WriteInt32(valueIn, 8, ((byte[])propertyValue).Length);
                    Marshal.WriteIntPtr(valueIn, 8 + IntPtr.Size, value.Value);
                }
                int hResult = MAPIMethods.MAPI.HrSetOnePropMapi(imapiIProp, valueIn);
                if (propertyValue is string || propertyValue is byte[])
                {
                    Marshal.FreeHGlobal(value.Value);
                }
                if (hResult != 0)
                {
                    return false;
                }
            }
            catch (System.Exception mistake)
            {
                Logger.Instance.WriteLog(LogLevel.Error, string.Format("Cannot set proprty {0}: {1}", propertyId.ToString(), mistake.Message));
                return false;
            }
            finally
            {
                if (valueIn != IntPtr.Zero) Marshal.FreeHGlobal(valueIn);
                if (imapiIProp != IntPtr.Zero) Marshal.Release(imapiIProp);
                if (iUnknown != IntPtr.Zero) Marshal.Release(iUnknown);
                MAPIMethods.MAPI.MAPIUninitializeMapi();
            }

            return true;
        }

        /// <summary>
        /// Reads one property as a UTF-16 string, so the tag must name a Unicode string property.
        /// Returns an empty string for a null item, when IMAPIProp cannot be obtained, or when any
        /// exception is thrown. Unlike SetProperty, it has no branch for objects that are not COM
        /// objects.
        /// </summary>
        public static string GetProperty(object item, PropTags propertyTag)
        {
            string retVal = string.Empty;

            Int32 size = 0;
            IntPtr iUnknown = IntPtr.Zero;
            IntPtr imapiIProp = IntPtr.Zero;

            SPropValueOut value;
            IntPtr valueOut = IntPtr.Zero;

            if (item == null) return retVal;

            try
            {
                MAPIMethods.MAPI.MAPIInitializeMapi(IntPtr.Zero);
                iUnknown = Marshal.GetIUnknownForObject(item);
                if (Marshal.QueryInterface(iUnknown,
                    ref MAPIMethods.guidIMAPIProp, out imapiIProp) != 0)
                {
                    return retVal;
                }

                if (imapiIProp == IntPtr.Zero)
                    return retVal;
                else
                {
                    // HrGetOneProp hands back a pointer to an SPropValue allocated by MAPI. Its
                    // value union at offset 8 is read as an Int64 and then used as the address of
                    // the string.
                    MAPIMethods.MAPI.HrGetOnePropMapi(imapiIProp, (UInt32)propertyTag, out valueOut);
                    value = (SPropValueOut)Marshal.PtrToStructure(valueOut,
                        typeof(SPropValueOut));
                    // In a 32-bit process only the low 32 bits of the value are kept as the string
                    // address, since the upper bytes of the union are not part of the pointer.
                    if (IntPtr.Size == 4) value.Value = value.Value & 0xFFFFFFFF;

                    size = Marshal.SizeOf(typeof(IntPtr));
                    // PtrToStringUni copies characters up to the first null terminator into a
                    // managed string.
                    retVal = Marshal.PtrToStringUni(new IntPtr(value.Value));
                }
            }
            catch
            {
                return retVal;
            }
            finally
            {
                if (imapiIProp != IntPtr.Zero) Marshal.Release(imapiIProp);
                if (iUnknown != IntPtr.Zero) Marshal.Release(iUnknown);
                MAPIMethods.MAPI.MAPIUninitializeMapi();
            }

            return retVal;
        }

        #endregion

        #region my meto

        /// <summary>
        /// Reads the whole file into memory and loads it into the message. Items that are not COM
        /// objects go to StandIn.MimeConverter; COM items are fed to an IConverterSession through a
        /// ManagedIStream that forwards to the memory stream. Any exception, such as a missing file
        /// or an item that is not an IMessage, becomes false, and a nonzero HRESULT is logged and
        /// returns false.
        /// </summary>
        private static bool ImportMIMEToMAPI(object item, string fileName)
        {
            try
            { 
                byte[] input = File.ReadAllBytes(fileName);
                using (Stream mimeStream = new MemoryStream(input))
                {
                    mimeStream.Position = 0;
                    if (!Marshal.IsComObject(item))
                    {
                        StandIn.MimeConverter.FromMime(item, mimeStream);
                        return true;
                    }
                    using (ManagedIStream stmmimeinmemory = new ManagedIStream(mimeStream))
                    {
                        Type type = Type.GetTypeFromCLSID(MAPIMethods.CLSID_IConverterSession);
                        object ojb = Activator.CreateInstance(type);
                        MAPIMethods.IConverterSession conv = (MAPIMethods.IConverterSession)ojb;

                        MAPIMethods.IMessage imessage = (MAPIMethods.IMessage)item;
                        uint hResult = conv.MIMEToMAPI(stmmimeinmemory, imessage, null, MIMETOMAPIFLAGS.CCSF_INCLUDE_BCC |
                            MIMETOMAPIFLAGS.CCSF_USE_RTF); ;
                        
                        if (hResult == 0)
                        {
                            return true;
                        }
                        else
                        {
                            Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Incorrect import MIMEtoMAPI. Error code is {0}", hResult));
                            return false;
                        }
                    }
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // A full garbage collection is forced on every exit, including the returns inside
                // the try block.
                GC.Collect();
            }
        }

        /// <summary>
        /// Serialises a message to MIME text. Items that are not COM objects go to
        /// StandIn.MimeConverter. COM items are written by an IConverterSession into a
        /// ManagedIStream with no wrapped stream, so the output lands in its own MemoryStream.
        /// Returns an empty string and logs when MAPIToMIMEStm fails; exceptions are not caught
        /// here and reach Export's caller.
        /// </summary>
        private static string ImportMAPItoMIME(object item)
        {
            string retVal = string.Empty;
            if (!Marshal.IsComObject(item))
            {
                return StandIn.MimeConverter.ToMime(item);
            }
            using (ManagedIStream stmmimeinmemory = new ManagedIStream())
            {
                Type type = Type.GetTypeFromCLSID(MAPIMethods.CLSID_IConverterSession);
                object ojb = Activator.CreateInstance(type);
                MAPIMethods.IConverterSession conv = (MAPIMethods.IConverterSession)ojb;

                MAPIMethods.IMessage imessage = (MAPIMethods.IMessage)item;

                // Quoted-printable encoding and the RFC 1521 save format are set first. Their
                // HRESULTs are overwritten, so only the result of MAPIToMIMEStm decides success.
                uint hResult = conv.SetEncoding(ENCODINGTYPE.IET_QP);

                hResult = conv.SetSaveFormat(MIMESAVETYPE.SAVE_RFC1521);

                hResult = conv.MAPIToMIMEStm(imessage, stmmimeinmemory, MAPITOMIMEFLAGS.CCSF_SMTP);
                if (hResult == 0)
                {
                    // Rewinds so the reader starts at the first byte the converter wrote rather
                    // than at the current position.
                    stmmimeinmemory.Position = 0;
                    // StreamReader detects the encoding from a byte order mark and otherwise reads
                    // the text as UTF-8.
                    using (StreamReader reader = new StreamReader(stmmimeinmemory))
                    {
                        retVal = reader.ReadToEnd();
                        return retVal;
                    }
                }
                else
                {
                    Logger.Instance.WriteLog(LogLevel.HighPriority, string.Format("Incorrect import ImportMAPItoMIME. Error code is {0}", hResult));
                }
            }
            return retVal;
        }
        #endregion

        #region help class

        /// <summary>
        /// Turns a managed value into the pointer-sized field of SPropValueIn. Strings become an
        /// ANSI copy in unmanaged memory and byte arrays a copied block, both freed by SetProperty.
        /// int, long and bool are stored as the number itself (true as 1, false as 0), and any
        /// other type yields IntPtr.Zero.
        /// </summary>
        private static IntPtr SetPropValue(object propValue)
        {
            if (propValue is string)
            {
                return Marshal.StringToHGlobalAnsi((string)propValue);
            }
            else if (propValue is int)
            {
                return new IntPtr((int)propValue);
            }
            else if (propValue is Int64)
            {
                return new IntPtr((Int64)propValue);
            }
            else if (propValue is DateTime)
            {
                // Stores the value as a UTC FILETIME.
                return new IntPtr(((DateTime)propValue).ToFileTimeUtc());
            }
            else if (propValue is bool)
            {
                return new IntPtr(((bool)propValue == true ? 1 : 0));
            }
            else if (propValue is byte[])
            {
                byte[] prop = propValue as byte[];
                int size = prop.Length;
                // The caller frees this block and writes the array length beside it.
                IntPtr unmanagedPointer = Marshal.AllocHGlobal(size);
                // Copy the array to unmanaged memory.
                Marshal.Copy(prop, 0, unmanagedPointer, size);
                return unmanagedPointer;
            }

            return IntPtr.Zero;
        }
        #endregion
    }

    #region mapi
    class MAPI32Import32 : IMapi
    {
        public void HrGetOnePropMapi(System.IntPtr pmp, uint ulPropTag, out System.IntPtr ppProp)
        {
            HrGetOneProp(pmp, ulPropTag, out ppProp);
        }

        public int HrSetOnePropMapi(System.IntPtr pmp, System.IntPtr pprop)
        {
            return HrSetOneProp(pmp, pprop);
        }

        public int MAPIInitializeMapi(System.IntPtr lpMapiInit)
        {
            return MAPIInitialize(lpMapiInit);
        }

        public void MAPIUninitializeMapi()
        {
            MAPIUninitialize();
        }

        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp@12", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);
        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "HrSetOneProp@8", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int HrSetOneProp(IntPtr pmp, IntPtr pprop);
        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "MAPIInitialize@4", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int MAPIInitialize(IntPtr lpMapiInit);

        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "MAPIUninitialize@0", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void MAPIUninitialize();
    }

    /// <summary>
    /// Binds the same four functions by their undecorated export names, as used for 64-bit
    /// MAPI32.DLL; the wrapper methods match MAPI32Import32 exactly.
    /// </summary>
    class MAPI32Import64 : IMapi
    {
        public void HrGetOnePropMapi(System.IntPtr pmp, uint ulPropTag, out System.IntPtr ppProp)
        {
            HrGetOneProp(pmp, ulPropTag, out ppProp);
        }

        public int HrSetOnePropMapi(System.IntPtr pmp, System.IntPtr pprop)
        {
            return HrSetOneProp(pmp, pprop);
        }

        public int MAPIInitializeMapi(System.IntPtr lpMapiInit)
        {
            return MAPIInitialize(lpMapiInit);
        }

        public void MAPIUninitializeMapi()
        {
            MAPIUninitialize();
        }

        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "HrGetOneProp", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void HrGetOneProp(IntPtr pmp, uint ulPropTag, out IntPtr ppProp);
        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "HrSetOneProp", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int HrSetOneProp(IntPtr pmp, IntPtr pprop);
        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "MAPIInitialize", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern int MAPIInitialize(IntPtr lpMapiInit);
        [System.Runtime.InteropServices.DllImport("MAPI32.DLL", EntryPoint = "MAPIUninitialize", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        public static extern void MAPIUninitialize();
    }
    #endregion
}
