using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Zaltavex.GarviTra.Log;
using Microsoft.Win32;
using OutlookConnectorLicense.Tools;

/// <summary>
/// Licensing library. 
/// </summary>
namespace OutlookConnectorLicense.Core
{
    /// <summary>
    /// License class file. Load, create, generate licenses.
    /// </summary>
    public class LicenseActions
    {
        private string m_licenseDirectory = string.Empty;

        private string m_keyContainer;
        
        private static string m_productCode;

        private static RegistryKey m_registryKey;

        /// <summary>
        /// Product Code
        /// Exmple: UWC, BEC etc.
        /// </summary>
        public string ProductCode
        {
            set
            {
                m_productCode = value;
            }
        }

        /// <summary>
        /// GetLicenseXml return license lile in XML format.
        /// </summary>
        public string LicenseXml
        {
            get
            {
                try
                {
                    return GetLicenseXml();
                }
                catch
                {
                    return String.Empty;
                }
            }
            set
            {
                CreateLicenseXml(value);
            }
        }

        /// <summary>
        /// License constructor. 
        /// </summary>
        /// <param name="productCode">
        /// Product code
        /// </param>
        public LicenseActions(string productCode)
        {
            Registers registers = new Registers();
            m_registryKey = registers.ReferenceKey;
            m_productCode = productCode;
            m_keyContainer = "ZALTAVEX_" + productCode;
        }

        /// <summary>
        /// Delete license stored in the registry.
        /// </summary>
        public void DeleteLicenseXml()
        {
            try
            {
                m_registryKey.DeleteValue(m_productCode);
            }
            catch
            { }
        }


        /// <summary>
        /// Encrypt license XML data and store it in the registry. 
        /// </summary>
        /// <param name="xml">
        /// Data in XML format.
        /// </param>
        private void CreateLicenseXml(string xml)
        {
            XmlDocument xmlDoc = new XmlDocument();

            RSACryptoServiceProvider rsaKey = null;

            try
            {
                // Create a new CspParameters object to specify
                // a key container.
                CspParameters cspParams = new CspParameters();
                cspParams.KeyContainerName = m_keyContainer;

                // Create a new RSA key and save it in the container.  This key will encrypt
                // a symmetric key, which will then be encrypted in the XML document.
                rsaKey = new RSACryptoServiceProvider(cspParams);

                xmlDoc.LoadXml(xml);

                // Encrypt the "license" element.
                Encrypt(xmlDoc, "license", "EncryptedElement", rsaKey, "rsaKey");

                m_registryKey.SetValue(m_productCode, xmlDoc.OuterXml, RegistryValueKind.String);
            }
            catch (Exception e)
            {
                // Write the error.
                Console.WriteLine(e.Message);
            }
            finally
            {
                rsaKey.Clear();
            }
        }

        /// <summary>
        /// Get encrypted license information from the registry.
        /// </summary>
        /// <returns>
        /// Encrypted license XML.
        /// </returns>
        private static string GetEncriptLicense()
        {
            return m_registryKey.GetValue(m_productCode).ToString();
        }

        private string GetLicenseXml()
        {
            string licenseXml = string.Empty;

            // Create a new XmlDocument object.
            XmlDocument xmlDoc = new XmlDocument();

            // Create a new CspParameters object to specify
            // a key container.
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = m_keyContainer;


            try
            {
                // Load the stored license into the XmlDocument object.
                xmlDoc.LoadXml(GetEncriptLicense());
            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog(LogLevel.HighPriority, $"Do not exists valid license: {ex.Message}");
                return String.Empty;
            }

            try
            {
                // Create a new RSA key and save it in the container. This key will encrypt
                // a symmetric key, which will then be encrypted in the XML document.
                using (RSACryptoServiceProvider rsaKey = new RSACryptoServiceProvider(cspParams))
                {
                    if (rsaKey != null)
                    {
                        try
                        {
                            // Decrypt the element using the RSA key.
                            Decrypt(xmlDoc, rsaKey, "rsaKey");
                        }
                        catch (Exception ex)
                        {
                            Logger.Instance.WriteLog(LogLevel.HighPriority, $"Do not exists valid license: {ex.Message}");
                            return String.Empty;
                        }


                        finally
                        {
                            rsaKey?.Clear();
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.Instance.WriteLog(LogLevel.HighPriority, $"RSACryptoServiceProvider error: {ex.Message}");
                return String.Empty;
            }


            return xmlDoc.OuterXml;
        }

        /// <summary>
        /// Encrypt an element of the XML document with a session key protected by the specified RSA key.
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="ElementToEncrypt"></param>
        /// <param name="EncryptionElementID"></param>
        /// <param name="Alg"></param>
        /// <param name="KeyName"></param>
        private static void Encrypt(XmlDocument Doc, string ElementToEncrypt, string EncryptionElementID, RSA Alg, string KeyName)
        {
            // Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (ElementToEncrypt == null)
                throw new ArgumentNullException("ElementToEncrypt");
            if (EncryptionElementID == null)
                throw new ArgumentNullException("EncryptionElementID");
            if (Alg == null)
                throw new ArgumentNullException("Alg");
            if (KeyName == null)
                throw new ArgumentNullException("KeyName");

            ////////////////////////////////////////////////
            // Find the specified element in the XmlDocument
            // object and create a new XmlElemnt object.
            ////////////////////////////////////////////////

            XmlElement elementToEncrypt = Doc.GetElementsByTagName(ElementToEncrypt)[0] as XmlElement;

            // Throw an XmlException if the element was not found.
            if (elementToEncrypt == null)
            {
                throw new XmlException("The specified element was not found");
            }

            RijndaelManaged sessionKey = null;

            try
            {

                //////////////////////////////////////////////////
                // Create a new instance of the EncryptedXml class 
                // and use it to encrypt the XmlElement with the 
                // session key.
                //////////////////////////////////////////////////

                // Create a 256 bit Rijndael key.
                sessionKey = new RijndaelManaged();
                sessionKey.KeySize = 256;

                EncryptedXml eXml = new EncryptedXml();

                byte[] encryptedElement = eXml.EncryptData(elementToEncrypt, sessionKey, false);

                //////////////////////////////////////////////////
                // Construct an EncryptedData object and populate
                // it with the desired encryption information.
                //////////////////////////////////////////////////
                EncryptedData edElement = new EncryptedData();
                edElement.Type = EncryptedXml.XmlEncElementUrl;
                edElement.Id = EncryptionElementID;

                // Create an EncryptionMethod element so that the 
                // receiver knows which algorithm to use for decryption.

                edElement.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncAES256Url);

                //////////////////////////////////////////////////
                // Encrypt the session key and add it to an 
                // EncryptedKey element.
                //////////////////////////////////////////////////


                EncryptedKey ek = new EncryptedKey();

                byte[] encryptedKey = EncryptedXml.EncryptKey(sessionKey.Key, Alg, false);

                ek.CipherData = new CipherData(encryptedKey);

                ek.EncryptionMethod = new EncryptionMethod(EncryptedXml.XmlEncRSA15Url);

                //////////////////////////////////////////////////
                // Set the KeyInfo element to specify the
                // name of the RSA key.
                //////////////////////////////////////////////////

                // Specify a DataReference element.

                DataReference dRef = new DataReference();

                dRef.Uri = "#" + EncryptionElementID;


                // Add the DataReference to the EncryptedKey.

                ek.AddReference(dRef);

                edElement.KeyInfo.AddClause(new KeyInfoEncryptedKey(ek));


                // Create a new KeyInfoName for the key.

                KeyInfoName kin = new KeyInfoName();


                // Specify the RSA key used to encrypt the data.

                kin.Value = KeyName;


                // Add the KeyInfoName to the EncryptionKey object.
                ek.KeyInfo.AddClause(kin);

                // Add the encrypted element data to the 
                // EncryptedData object.
                edElement.CipherData.CipherValue = encryptedElement;

                //////////////////////////////////////////////////
                // Replace the element from the original XmlDocument
                // object with the EncryptedData element.
                //////////////////////////////////////////////////
                EncryptedXml.ReplaceElement(elementToEncrypt, edElement, false);

            }
            catch (Exception ex)
            {
                
                throw ex;
            }
            finally
            {
                sessionKey?.Clear();
            }

        }


        /// <summary>
        /// Decrypt an EncryptedXml document with the specified RSA key. 
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="Alg"></param>
        /// <param name="KeyName"></param>
        private static void Decrypt(XmlDocument Doc, RSA Alg, string KeyName)
        {
            // Check the arguments.  
            if (Doc == null)
                throw new ArgumentNullException("Doc");
            if (Alg == null)
                throw new ArgumentNullException("Alg");
            if (KeyName == null)
                throw new ArgumentNullException("KeyName");

            ////////////////////////////////////////////////
            // Create a new EncryptedXml object.
            ////////////////////////////////////////////////
            EncryptedXml exml = new EncryptedXml(Doc);

            // Add a key-name mapping. 
            // This method can only decrypt documents
            // that present the specified key name.
            exml.AddKeyNameMapping(KeyName, Alg);

            // Decrypt the element.
            exml.DecryptDocument();
        }

    }
}
