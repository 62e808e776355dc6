/*
 * Turns a license XML string into a read-only object. ParseFromXml reads the header fields in the
 * client namespace, the OUTCONN product item, and the optional dates and day count. The display
 * expiry in ExpirationDate is derived from those values. A missing uid, secret, customer email or
 * product item raises ZaltavexLicensingException, while a missing optional node becomes null, an
 * empty string or -1.
 */
using System;
using System.IO;
using System.Xml;

namespace OutlookConnectorLicense.Core
{
    public class ZaltavexLicense
    {

        public string LicenseXml { get; private set; }

        public string HwGuid { get; private set; }

        public string ProductId { get; private set; }

        public string ServerVersion { get; private set; }

        public string CustomerEmail { get; private set; }

        public string Secret { get; private set; }

        public DateTime? ExpiresOn { get; private set; }

        public DateTime? UpdateExpiresOn { get; private set; }

        public string State { get; private set; }

        /// <summary>
        /// Days read from the expiresafter node of the first matching group item, or -1 when that
        /// node is absent.
        /// </summary>
        public int ExpireSafter { get; private set; }

        /// <summary>
        /// Only ParseFromXml uses this, so any instance it returns has passed the checks for uid,
        /// secret, customer email and the OUTCONN product item.
        /// </summary>
        private ZaltavexLicense()
        {
        }

        public static ZaltavexLicense ParseFromXml(string licenseXml)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlNamespaceManager ns = new XmlNamespaceManager(xmlDoc.NameTable);
            // The ic prefix has to be bound because every header XPath below uses it; the state
            // and version paths have no prefix, so they match only elements that are outside any
            // namespace.
            ns.AddNamespace("ic", "zaltavex:license:client");
            xmlDoc.Load(new StringReader(licenseXml));

            var license = new ZaltavexLicense
            {
                LicenseXml = licenseXml,
                HwGuid = xmlDoc.SelectSingleNode("ic:license/ic:header/ic:uid",
                    ns)?.InnerText ?? throw new ZaltavexLicensingException("uid not found in XML"),
                Secret = xmlDoc.SelectSingleNode("ic:license/ic:header/ic:secret", ns)?.InnerText
                         ?? throw new ZaltavexLicensingException("Secret not found in XML"),
                CustomerEmail = xmlDoc.SelectSingleNode("ic:license/ic:header/ic:customeremail", ns)?.InnerText
                                ?? throw new ZaltavexLicensingException("CustomerEmail not found in XML"),
                State = xmlDoc.SelectSingleNode($"/licenseinfo/state", ns)?.InnerText,
                ServerVersion = LoadVersion(xmlDoc, ns),
                ProductId = LoadProductId(xmlDoc, ns),
                ExpiresOn = LoadDate(xmlDoc, ns, "/ic:license/ic:header/ic:expireson"),
                UpdateExpiresOn = LoadDate(xmlDoc, ns, "/ic:license/ic:header/ic:updateexpireson"),
                ExpireSafter = LoadDay(xmlDoc, ns, "/ic:license/ic:group/ic:item/ic:expiresafter")
            };
            return license;
        }

        /// <summary>
        /// Stores the raw XML without parsing it, so every other property keeps its default:
        /// strings null, dates null, ExpireSafter 0.
        /// </summary>
        public ZaltavexLicense(string licenseXml)
        {
            LicenseXml = licenseXml;
        }

        private static string LoadProductId(XmlNode xml, XmlNamespaceManager ns)
        {
            var productItem = xml.SelectSingleNode("//ic:license/ic:group/ic:item[ic:productcode=\"OUTCONN\"]", ns);
            if (productItem == null)
                throw new ZaltavexLicensingException("productcode not found in XML");
            // The product item must exist, but if it has no productid child the result is null
            // rather than an error.
            return productItem.SelectSingleNode("ic:productid", ns)?.InnerText;
        }

        private static string LoadVersion(XmlNode xml, XmlNamespaceManager ns)
        {
            var versionNode = xml.SelectSingleNode($"/licenseinfo/version", ns);
            if (versionNode == null)
                return string.Empty;
            var versionAndDateStr = versionNode.InnerText;
            // Drops a parenthesised suffix, so "5.2 (build 17)" becomes "5.2"; text without '(' is
            // returned untrimmed.
            var cutoffIndex = versionAndDateStr.IndexOf('(');
            if (cutoffIndex != -1)
                versionAndDateStr = versionAndDateStr.Substring(0, cutoffIndex).Trim();
            return versionAndDateStr;
        }

        private static DateTime? LoadDate(XmlNode xml, XmlNamespaceManager ns, string xpath)
        {
            var dateString = xml.SelectSingleNode(xpath, ns)?.InnerText;
            // DateTime.Parse uses the current culture, and text that does not parse throws, which
            // makes the whole ParseFromXml call fail.
            return dateString != null ? DateTime.Parse(dateString) : (DateTime?) null;
        }

        private static int LoadDay(XmlNode xml, XmlNamespaceManager ns, string xpath)
        {
            var dayString = xml.SelectSingleNode(xpath, ns)?.InnerText;
            // A non-numeric value throws here and also fails ParseFromXml; only a missing node
            // produces -1.
            return dayString != null ? int.Parse(dayString.ToString()) : -1;
        }

        //Special expirationDate of license for evaluation versions
        public string ExpirationDate
        {
            get
            {
                // An evaluation license reports only its own expiry, or an empty string; any other
                // state falls back from ExpiresOn to UpdateExpiresOn and then to a fixed
                // far-future string.
                if (State == "evaluation")
                {
                    return this.ExpiresOn == null ? "" : this.ExpiresOn.ToString();
                }
                else if (ExpiresOn.HasValue)
                {
                    // Formatted with the current culture, so this text need not match the layout
                    // of the fixed fallback string below.
                    return ExpiresOn.ToString();
                }
                else if (UpdateExpiresOn.HasValue)
                {
                    return UpdateExpiresOn.ToString();
                }
                return "9999/01/01";
            }
        }

    }
}
