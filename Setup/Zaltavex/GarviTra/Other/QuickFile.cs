/*
 * File helpers that save text or bytes to a path, creating missing folders first. They also make
 * randomly named temp folders and read a whole file back as bytes, Base64 or UTF-8 text. The save
 * methods return false only for rejected input; I/O errors still throw once finally has closed the
 * stream. Text is appended to an existing file, while bytes overwrite it.
 */
using System;
using System.IO;
using System.Text;

namespace Zaltavex.GarviTra.Other
{
    public static class QuickFile
    {
        public static bool SaveStringToFile(string inputString, string filePath)
        {
            // Null or empty text or path returns false without touching the disk.
            bool success = false;
            if (!string.IsNullOrEmpty(inputString) && !string.IsNullOrEmpty(filePath))
            {
                StreamWriter sw = null;
                try
                {
                    string directory = Path.GetDirectoryName(filePath);
                    // GetDirectoryName is empty for a bare name like "a.txt", so no folder is
                    // created and the file goes to the working directory.
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // Existing content is kept, so saving "ab" twice leaves "abab".
                    if (File.Exists(filePath))
                    {
                        sw = File.AppendText(filePath);
                    }
                    else
                    {
                        sw = File.CreateText(filePath);
                    }
                    sw.Write(inputString);
                    success = true;
                }
                finally
                {
                    if (sw != null)
                    {
                        sw.Close();
                    }
                }
            }
            return success;
        }

        public static string GetTempDirectory()
        {
            string path;
            do
            {
                // Draws random names until one is unused, then creates that folder.
                path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            }
            while (Directory.Exists(path));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// As GetTempDirectory, below the given folder (the system's temp folder when none is given).
        /// </summary>
        public static string GetTempDirectory(string parentPath)
        {
            string path;
            do
            {
                // A null or empty parentPath falls back to the system temp folder.
                path = Path.Combine(string.IsNullOrEmpty(parentPath) ? Path.GetTempPath() : parentPath, Path.GetRandomFileName());
            }
            while (Directory.Exists(path));
            Directory.CreateDirectory(path);
            return path;
        }

        public static bool SaveBase64StringToFile(string inputString, string filePath)
        {
            bool success = false;
            if (!string.IsNullOrEmpty(inputString))
            {
                // Invalid Base64 makes Convert throw a FormatException instead of returning false.
                // Input "aGk=" saves the two bytes of "hi".
                success = SaveDataToFile(Convert.FromBase64String(inputString), filePath);
            }
            return success;
        }

        public static bool SaveDataToFile(byte[] data, string filePath)
        {
            bool success = false;
            if (data != null && !string.IsNullOrEmpty(filePath))
            {
                FileStream fs = null;
                try
                {
                    string directory = Path.GetDirectoryName(filePath);
                    if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    {
                        Directory.CreateDirectory(directory);
                    }

                    // File.Create truncates an existing file, replacing its contents. The 1024 is
                    // only the buffer size.
                    fs = File.Create(filePath, 1024);
                    if (fs != null)
                    {
                        fs.Write(data, 0, data.Length);
                        success = true;
                    }
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                }
            }
            return success;
        }

        public static byte[] ReadFile(string filePath)
        {
            byte[] buffer;
            FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            try
            {
                int length = (int)fileStream.Length;
                buffer = new byte[length];
                int count;
                int sum = 0;
                // Read may return fewer bytes than requested, so each call starts at offset sum.
                // When sum reaches length the requested count is 0, Read returns 0, and the loop
                // ends.
                while ((count = fileStream.Read(buffer, sum, length - sum)) > 0)
                    sum += count;
            }
            finally
            {
                fileStream.Close();
            }
            return buffer;
        }

        public static string LoadFileToBase64String(string filePath)
        {
            return Convert.ToBase64String(ReadFile(filePath));
        }

        public static string LoadFileToUTF8String(string filePath)
        {
            var data = ReadFile(filePath);
            // A leading UTF-8 byte-order mark is not stripped; it becomes a U+FEFF character at
            // the start of the string.
            return Encoding.UTF8.GetString(data);
        }
    }
}
