using System;
using System.Collections.Generic;
using System.IO;

namespace Setup.Core.InstallActions.CommonActions
{
    /// <summary>
    /// The files an administrative install unpacked, saved beside them as "setup.files" (one
    /// "path|configuration|targetDir" line each, the path relative to the install folder), so that
    /// the installer copied there can rebuild its payload from them (UnpackedSetupDatStream).
    /// </summary>
    public class UnpackedFileList
    {
        public const string FileName = "setup.files";

        private readonly List<string> m_lines = new List<string>();
        private string m_savedPath;

        public void Add(string fullPath, string configuration, string targetDir)
        {
            string folder = Installer.Instance.Config.SelectedFolderNormalized;
            string relative = fullPath.StartsWith(folder) ? fullPath.Substring(folder.Length) : fullPath;
            relative = relative.Replace('/', '\\').TrimStart('\\');
            m_lines.Add(string.Join("|", relative, configuration, targetDir));
        }

        public void Save()
        {
            m_savedPath = Path.Combine(Installer.Instance.Config.SelectedFolder, FileName);
            File.WriteAllLines(m_savedPath, m_lines);
            Log.Instance.Write(string.Format("Saved list of {0} unpacked files to {1}", m_lines.Count, m_savedPath));
        }

        public void Rollback()
        {
            if (m_savedPath != null)
            {
                Tools.DeleteFile(m_savedPath);
                m_savedPath = null;
            }
        }

        /// <summary>
        /// Reads a saved list: each entry as relative path, configuration and target dir.
        /// </summary>
        public static List<string[]> Load(string folder)
        {
            var entries = new List<string[]>();
            string path = Path.Combine(folder, FileName);
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    string[] parts = line.Split('|');
                    if (parts.Length == 3)
                    {
                        entries.Add(parts);
                    }
                }
            }
            return entries;
        }
    }
}
