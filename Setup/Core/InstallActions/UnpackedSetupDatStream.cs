using System;
using System.IO;
using System.Text;
using Setup.Core.InstallActions.CommonActions;

namespace Setup.Core.InstallActions
{
    /// <summary>
    /// The setup payload rebuilt in the pack format from the files an administrative install
    /// unpacked beside the running installer (x64\ or x86\ entries of its UnpackedFileList). Empty
    /// when there are none.
    /// </summary>
    public class UnpackedSetupDatStream : MemoryStream
    {
        public UnpackedSetupDatStream(bool x64)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string prefix = (x64 ? "x64" : "x86") + "\\";
            foreach (string[] entry in UnpackedFileList.Load(folder))
            {
                if (!entry[0].StartsWith(prefix))
                {
                    continue;
                }
                byte[] data = File.ReadAllBytes(Path.Combine(folder, entry[0]));
                string flags = "TV:" + entry[1];
                foreach (string dir in entry[2].Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    flags += ",TD:" + dir;
                }
                byte[] header = Encoding.UTF8.GetBytes(string.Format("#{0}-({1})-({2});", Path.GetFileName(entry[0].Replace('\\', '/')), data.Length, flags));
                Write(header, 0, header.Length);
                Write(data, 0, data.Length);
            }
            Seek(0, SeekOrigin.Begin);
        }
    }
}
