using System;

namespace OutlookConnectorLicense.Tools
{
    /// <summary>
    /// Reference codes (GUID form) that name this installation to the licence server.
    /// </summary>
    public class RefKeys
    {
        private string m_currentCode;

        public static RefKeys Instance { get; } = new RefKeys();

        /// <summary>
        /// Makes a new reference code; it becomes the current one.
        /// </summary>
        public string CreateReferenceCodes()
        {
            m_currentCode = Guid.NewGuid().ToString();
            return m_currentCode;
        }

        public string GetCurrentReferenceCode()
        {
            return m_currentCode;
        }
    }
}
