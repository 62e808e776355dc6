using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using Microsoft.Win32;
using Zaltavex.OutlookConnectorCommunication.Utils;

namespace OutlookConnectorLicense.Tools
{
    /// <summary>
    /// The per-user registry key that holds the licence records, one value per product code.
    /// </summary>
    public class Registers
    {
        static Registers()
        {
            // The records are encrypted with AES-256 under its XML-encryption name, which .NET Framework
            // maps to Rijndael and Mono's CryptoConfig does not: without it no record decrypts under Mono.
            CryptoConfig.AddAlgorithm(typeof(RijndaelManaged), EncryptedXml.XmlEncAES256Url);
        }

        public RegistryKey ReferenceKey { get; } = RegistryStorage.ConfigurationRegistry("License");

        public void RemoveValue(string name)
        {
            ReferenceKey.DeleteValue(name, false);
        }
    }
}
