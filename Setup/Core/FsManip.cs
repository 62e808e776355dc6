/*
 * Performs file and directory work for installation and remembers every file and directory it
 * creates, so Rollback can delete them if setup fails. The create, copy, stream-deploy and
 * decompress methods add their target paths to createdFileSet. CreateDir adds only the directories
 * it actually made to createdDirectorySet. Temporary files go under m_tempPath, which is taken
 * from the installer configuration unless it is passed in. Rollback empties both sets, so a second
 * call deletes nothing.
 */
using Zaltavex.GarviTra.Log;
using Zaltavex.GarviTra.Other;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Setup.Core
{
    public class FsManip
    {
        /// <summary>
        /// Sets ignore duplicates, so recording the same path twice is harmless and Rollback
        /// deletes it once.
        /// </summary>
        private HashSet<string> createdDirectorySet = new HashSet<string>();
        private HashSet<string> createdFileSet = new HashSet<string>();
        private readonly string m_tempPath = string.Empty;

        public FsManip()
        {
            m_tempPath = Installer.Instance.Config.TempPath;
        }

        public FsManip(string tempPath)
        {
            m_tempPath = tempPath;
        }

        #region TOOLS

        /// <summary>
        /// Copies from the source's current position to its end in 4096-byte chunks.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            byte[] buffer = new byte[4096];
            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        #endregion TOOLS

        public string GetTempFileName()
        {
            string name = CustomPath.GetTempFileName(m_tempPath);
            createdFileSet.Add(name);
            return name;
        }

        public FileStream CreateFile(string fileName)
        {
            // File.Create truncates an existing file, and that path is then tracked too, so
            // Rollback deletes it.
            FileStream fileStream = File.Create(fileName);
            createdFileSet.Add(fileName);
            Logger.Write(string.Format("Created file: {0}", fileName));
            return fileStream;
        }

        /// <summary>
        ///  Adds a file created outside of FsManip so it can be tracked (and removed) in case the installation rolls back.
        /// </summary>
        public void AddCreatedFile(string fileName)
        {
            createdFileSet.Add(fileName);
            Logger.Write(string.Format("Added file created outside FsManip: {0}", fileName));
        }

        public string CreateDir(string location, string dir)
        {
            if (!Directory.Exists(location))
            {
                throw new IOException(string.Format("Target folder doesn't exist: {0}", location));
            }
            // A null or empty dir returns location itself, after the existence check.
            if (string.IsNullOrEmpty(dir))
            {
                return location;
            }
            // Splits the relative path and creates each missing level in turn; levels that already
            // exist are not recorded. Example: location C:\A and dir "B\C" with B already present
            // creates and records only C:\A\B\C, and returns it.
            string[] subDirs = dir.Split(Path.DirectorySeparatorChar);
            string current = location;
            foreach (string sub in subDirs)
            {
                current = Path.Combine(current, sub);
                if (!Directory.Exists(current))
                {
                    Directory.CreateDirectory(current);
                    createdDirectorySet.Add(current);
                    Logger.Write(string.Format("Created directory: {0}", current));
                }
            }
            return current;
        }

        public void CopyFile(string sourceFile, string destFile)
        {
            // Overwrites an existing destination, and the destination is recorded either way, so
            // Rollback deletes it.
            File.Copy(sourceFile, destFile, true);
            createdFileSet.Add(destFile);
            Logger.Write(string.Format("Created file {0}", destFile));
        }

        public void CopyStreamToFile(Stream sourceStream, string destFile)
        {
            FileStream fileStream = File.Create(destFile);
            try
            {
                // Recorded before copying, so a partly written file is still rolled back if the
                // copy throws.
                createdFileSet.Add(destFile);
                // Rewinds first, so the source must be seekable. Both streams are disposed in
                // finally, including the caller's source, which must not be used afterwards.
                sourceStream.Seek(0, SeekOrigin.Begin);
                CopyTo(sourceStream, fileStream);
                Logger.Write(string.Format("Created file from stream: {0}", destFile));
            }
            finally
            {
                if (fileStream != null)
                {
                    fileStream.Dispose();
                }
                if (sourceStream != null)
                {
                    sourceStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies stream from its beggining to @size to another stream
        /// </summary>
        /// <param name="sourceStream">input stream</param>
        /// <param name="size">size to be copied</param>
        /// <param name="destFile"></param>
        public void CopyStreamPartToFile(Stream sourceStream, int size, string destFile)
        {
            // Reads from the source's current position without seeking and leaves the source open.
            // Example: size 10000 reads chunks of 4096, 4096 and 1808. A stream that ends sooner
            // stops the loop, and the file holds only what was read.
            using (FileStream fileStream = File.Create(destFile))
            {
                createdFileSet.Add(destFile);
                int total = 0;
                int read;
                byte[] buffer = new byte[4096];
                while (total < size)
                {
                    int toRead = size - total < 4096 ? size - total : 4096;
                    read = sourceStream.Read(buffer, 0, toRead);
                    if (read <= 0)
                    {
                        break;
                    }
                    fileStream.Write(buffer, 0, read);
                    total += read;
                }
                Logger.Write(string.Format("Created file from stream part: {0}", destFile));
            }
        }

        public string DeployStreamToTempFile(Stream stream, string name)
        {
            // Returns null without creating anything when the temp directory is missing. Otherwise
            // it overwrites any file of that name, and the path is recorded only after the copy
            // completes.
            if (!Directory.Exists(m_tempPath))
            {
                Logger.Write("temp directory doesn't exist");
                return null;
            }
            string fileName = Path.Combine(m_tempPath, name);
            Stream outputFile = File.Create(fileName);
            Logger.Write(string.Format("Deploying stream to {0}", fileName));
            stream.Seek(0, SeekOrigin.Begin);
            CopyTo(stream, outputFile);
            outputFile.Close();
            outputFile.Dispose();
            createdFileSet.Add(fileName);
            return fileName;
        }

        public void DecompressFile(string sourceFilename, string destFilename)
        {
            FileStream sourceFile = null;
            FileStream destFile = null;
            try
            {
                // Recorded before either file is opened, so the destination path stays tracked
                // even if the source can't be read, and a destination left by a failed
                // decompression is rolled back.
                createdFileSet.Add(destFilename);
                sourceFile = File.OpenRead(sourceFilename);
                destFile = File.Create(destFilename);
                GZipStream stream = new GZipStream(sourceFile, CompressionMode.Decompress, false);
                int read = 0;
                byte[] data = new byte[4096];
                while ((read = stream.Read(data, 0, data.Length)) > 0)
                {
                    destFile.Write(data, 0, read);
                }
                Logger.Write(string.Format("Decompressed file: {0}", destFilename));
            }
            finally
            {
                if (sourceFile != null)
                {
                    sourceFile.Dispose();
                }
                if (destFile != null)
                {
                    destFile.Dispose();
                }
            }
        }

        public void Rollback()
        {
            Logger.Write("Rollback Begin");
            // Files are deleted before directories so the directories can be empty when removed.
            // Directories are visited in reverse of the set's enumeration order.
            foreach (string fileName in createdFileSet)
            {
                Tools.DeleteFile(fileName);
            }
            createdFileSet.Clear();
            foreach (string directory in createdDirectorySet.Reverse())
            {
                Tools.DeleteEmptyDirectory(directory);
            }
            createdDirectorySet.Clear();
            Logger.Write("Rollback End");
        }
    }
}
