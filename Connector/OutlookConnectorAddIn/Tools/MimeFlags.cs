using System;

namespace Zaltavex.OutlookConnectorAddIn.Tools
{
    /// <summary>
    /// Flags of IConverterSession.MIMEToMAPI.
    /// </summary>
    [Flags]
    public enum MIMETOMAPIFLAGS : uint
    {
        CCSF_SMTP = 0x0002,
        CCSF_INCLUDE_BCC = 0x0020,
        CCSF_USE_RTF = 0x0080
    }

    /// <summary>
    /// Flags of IConverterSession.MAPIToMIMEStm.
    /// </summary>
    [Flags]
    public enum MAPITOMIMEFLAGS : uint
    {
        CCSF_SMTP = 0x0002,
        CCSF_NOHEADERS = 0x0004,
        CCSF_USE_TNEF = 0x0010,
        CCSF_INCLUDE_BCC = 0x0020
    }

    /// <summary>
    /// Body encoding of IConverterSession.SetEncoding.
    /// </summary>
    public enum ENCODINGTYPE
    {
        IET_BINARY = 0,
        IET_BASE64 = 1,
        IET_UUENCODE = 2,
        IET_QP = 3,
        IET_7BIT = 4,
        IET_8BIT = 5
    }

    /// <summary>
    /// MIME save format of IConverterSession.SetSaveFormat.
    /// </summary>
    public enum MIMESAVETYPE
    {
        SAVE_RFC822 = 0,
        SAVE_RFC1521 = 1
    }
}
