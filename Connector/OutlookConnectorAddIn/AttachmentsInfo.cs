using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Other;

namespace Zaltavex.OutlookConnectorAddIn
{
    /// <summary>
    /// One attachment of an item's XML, written out to a temp file.
    /// </summary>
    public class AttachmentInfo
    {
        public string DisplayName;
        public string FileName;
    }

    /// <summary>
    /// The attachments of an Attachments element (Attachment children with DisplayName and base64
    /// Data). Parse writes each to a file in a temp folder of its own, Cleanup removes that folder.
    /// </summary>
    public class AttachmentsInfo
    {
        private readonly XmlNode m_node;
        private bool? m_parsed;
        private string m_directory;

        public List<AttachmentInfo> Attachments = new List<AttachmentInfo>();

        /// <summary>
        /// Only keeps the node; Parse reads it.
        /// </summary>
        public AttachmentsInfo(XmlNode node)
        {
            m_node = node;
        }

        /// <summary>
        /// Reads the element once; later calls return the first result.
        /// </summary>
        public bool Parse()
        {
            if (m_parsed.HasValue)
            {
                return m_parsed.Value;
            }
            try
            {
                foreach (XmlNode attachmentNode in m_node.ChildNodes)
                {
                    if (attachmentNode.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    string name = null;
                    string data = null;
                    foreach (XmlNode child in attachmentNode.ChildNodes)
                    {
                        switch (child.LocalName)
                        {
                            case "DisplayName":
                                name = child.InnerText;
                                break;
                            case "Data":
                                data = child.InnerText;
                                break;
                        }
                    }
                    if (string.IsNullOrEmpty(name) || data == null)
                    {
                        continue;
                    }
                    if (m_directory == null)
                    {
                        m_directory = QuickFile.GetTempDirectory();
                    }
                    // A folder per attachment, so each file keeps its own name.
                    string fileName = Path.Combine(Directory.CreateDirectory(Path.Combine(m_directory, Attachments.Count.ToString())).FullName, Path.GetFileName(name));
                    File.WriteAllBytes(fileName, Convert.FromBase64String(data));
                    Attachments.Add(new AttachmentInfo { DisplayName = name, FileName = fileName });
                }
                m_parsed = true;
            }
            catch (Exception e)
            {
                Logger.Instance.WriteException("Unable to read attachments", e);
                m_parsed = false;
            }
            return m_parsed.Value;
        }

        public void Cleanup()
        {
            if (m_directory != null && Directory.Exists(m_directory))
            {
                Directory.Delete(m_directory, true);
            }
            m_directory = null;
        }
    }
}
