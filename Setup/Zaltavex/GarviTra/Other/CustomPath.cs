/*
 * Builds unique temp file names of the form prefix + "iwc" + number + "." + extension and creates
 * each file empty, so the name is taken before it is returned. The overloads fill in the system
 * temp folder, an empty prefix and the "tmp" extension.
 */
using System;
using System.IO;

namespace Zaltavex.GarviTra.Other
{
    public class CustomPath
    {
        public static Random StaticRandom { get { return new Random(); } }

        public class Extensions
        {
            public static string Tmp = "tmp";
            public static string Exe = "exe";
        }

        private static readonly object m_locker = new object();

        public static string GetTempFileName(string path)
        {
            return GetTempFileName(path, string.Empty, Extensions.Tmp);
        }

        public static string GetTempFileName()
        {
            return GetTempFileName(string.Empty, Extensions.Tmp);
        }

        public static string GetTempFileName(string prefix, string extension)
        {
            return GetTempFileName(Path.GetTempPath(), prefix, extension);
        }

        public static string GetTempFileName(string path, string prefix, string extension)
        {
            string tempFileName;
            // The lock stops two callers in this process from choosing the same free name between
            // the existence check and File.Create.
            lock (m_locker)
            {
                do
                {
                    // With TickCount 1000, Next(500) giving 42, prefix "a" and extension "tmp",
                    // the name is "aiwc1042.tmp".
                    tempFileName = Path.Combine(path, string.Format("{0}iwc{1}.{2}", prefix, Environment.TickCount + StaticRandom.Next(500), extension));
                }
                while (File.Exists(tempFileName));

                Zaltavex.GarviTra.Log.Logger.Write(string.Format("Creating temp file {0}", tempFileName));
                File.Create(tempFileName).Close();
            }            
            return tempFileName;
        }
    }
}
