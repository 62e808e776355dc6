/*
 * Static helpers for setup code. They create a uniquely named temp directory, read embedded
 * resource streams, format strings without throwing and wrap text in punctuation. They also check
 * names and paths against invalid characters, read the user name from the process environment, and
 * delete or move files and directories. The delete and move helpers log each request through
 * Logger and turn exceptions into a false return, so callers must check the bool.
 * Localizer.InitialiseLangList loads each language XML through GetStream and skips languages whose
 * stream is null or empty.
 */
using Zaltavex.GarviTra.Log;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Zaltavex.GarviTra.Other;
using System.Linq;

namespace Setup.Core
{
    public static class Tools
    {
        /// <summary>
        /// Returns a new directory path under the system temp path, or an empty string if the
        /// created directory does not report Exists. Exceptions thrown by CreateDirectory are not
        /// caught and reach the caller.
        /// </summary>
        public static string CreateTempDir()
        {
            string dir;
            do
            {
                // The suffix is TickCount plus CustomPath.StaticRandom.Next(100); for example,
                // 5000 plus 42 gives "IWCTemp-5042". The loop repeats until no directory with that
                // name exists. TickCount can be negative, and the sum is unchecked int arithmetic,
                // so the suffix may carry a minus sign.
                dir = Path.Combine(Path.GetTempPath(), string.Format("IWCTemp-{0}", Environment.TickCount + CustomPath.StaticRandom.Next(100)));
            } while (Directory.Exists(dir));
            bool success = Directory.CreateDirectory(dir).Exists;
            Logger.Write(string.Format("{0} temp dir {1}", success ? "Created" : "Failed to create", dir));
            if (!success)
                return string.Empty;

            return dir;
        }

        public static Stream GetStream(string name)
        {
            // Resolves the assembly that called this method, not the one containing Tools, so
            // resources are looked up in the caller's assembly.
            return GetStream(name, Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Returns null when assembly is null or when GetManifestResourceStream finds no resource
        /// with that exact name. Localizer passes names of the form "{prefix}.{lang}.lang.xml".
        /// </summary>
        public static Stream GetStream(string name, Assembly assembly)
        {
            Stream stream = null;
            if (assembly != null)
            {
                stream = assembly.GetManifestResourceStream(name);
            }

            return stream;
        }

        /// <summary>
        /// When string.Format throws, for example because "Hello {0} {1}" is given one argument,
        /// the exception is logged and the unformatted input is returned unchanged.
        /// </summary>
        public static string SafeStringFormat(string inputString, params object[] paramObj)
        {
            try
            {
                return string.Format(inputString, paramObj);
            }
            catch (Exception ex)
            {
                Logger.WriteEx("string.Format() failed with exception", ex);
                return inputString;
            }
        }

        /// <summary>
        /// Appends a colon: "Name" becomes "Name:".
        /// </summary>
        public static string Colon(string text)
        {
            return string.Format("{0}:", text);
        }

        /// <summary>
        /// Wraps in double quotes: abc becomes "abc".
        /// </summary>
        public static string Quotes(string text)
        {
            return string.Format("\"{0}\"", text);
        }

        /// <summary>
        /// Appends a space and three dots: "Loading" becomes "Loading ...".
        /// </summary>
        public static string Dots(string text)
        {
            return string.Format("{0} ...", text);
        }

        /// <summary>
        /// Rejects the usual invalid file-name characters plus '[', ']' and '&amp;', and also any
        /// "..".
        /// </summary>
        public static bool CheckProfileChars(string name)
        {
            List<char> addChars = new List<char>(new char[] { '[', ']', '&' });
            return CheckPathChars(name, false, addChars);
        }

        public static bool CheckPathChars(string path)
        {
            return CheckPathChars(path, false, null);
        }

        public static bool CheckPathChars(string path, bool fullPath)
        {
            return CheckPathChars(path, fullPath, null);
        }

        /// <summary>
        /// Builds the forbidden set from Path.GetInvalidFileNameChars, adding extra characters only
        /// if they are not already present. With fullPath true, ':' and '\\' are allowed again, so
        /// "C:\\temp\\a.txt" passes but fails with fullPath false. Any forbidden character, or ".."
        /// anywhere (for example "a..b"), returns false. A null path throws at Clone.
        /// </summary>
        public static bool CheckPathChars(string path, bool fullPath, List<char> additionalChars)
        {
            bool valid = true;
            string pathChar = (string)path.Clone();
            char[] oPathChars = (char[])Path.GetInvalidFileNameChars().Clone();

            List<char> pathChars = new List<char>(oPathChars);
            if (additionalChars != null)
            {
                foreach (char item in additionalChars)
                {
                    if (!pathChars.Contains(item))
                        pathChars.Add(item);
                }
            }

            if (fullPath)
            {
                if (pathChars.Contains(':'))
                    pathChars.Remove(':');
                if (pathChars.Contains('\\'))
                    pathChars.Remove('\\');
            }

            foreach (char illegal in pathChars)
            {
                if (pathChar.Contains(illegal))
                {
                    valid = false;
                    break;
                }
            }

            if (pathChar.Contains(".."))
            {
                valid = false;
            }

            return valid;
        }

        /// <summary>
        /// Reads the "username" entry from the current process's StartInfo environment variables,
        /// which yields null if the entry is absent.
        /// </summary>
        public static string GetCurrentUser()
        {
            return Process.GetCurrentProcess().StartInfo.EnvironmentVariables["username"];
        }

        /// <summary>
        /// Returns true when the directory is missing or was deleted, and false when it still has
        /// entries or an exception occurs. Directory.Delete is non-recursive, so only empty
        /// directories are removed.
        /// </summary>
        public static bool DeleteEmptyDirectory(string directory)
        {
            Logger.Write($"Deleting directory {directory}");
            try
            {
                if (Directory.Exists(directory))
                {
                    string[] content = Directory.GetFileSystemEntries(directory);
                    if (content != null && content.Length > 0)
                    {
                        Logger.Write($"Directory preserved. It is not empty.");
                        return false;
                    }
                    Directory.Delete(directory);
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to delete directory", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the file does not exist, unlike DeleteEmptyDirectory, which treats a
        /// missing target as success. Exceptions from File.Delete are logged and return false.
        /// </summary>
        public static bool DeleteFile(string fullPath)
        {
            Logger.Write($"Deleting file {fullPath}");
            try
            {
                if (!File.Exists(fullPath))
                {
                    Logger.Write($"File doesn't exist");
                    return false;
                }
                else
                {
                    File.Delete(fullPath);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.WriteEx("Failed to delete file", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false when the source is missing or File.Move throws, for instance when the
        /// destination already exists. The exception is logged with its message and stack trace
        /// through Logger.Write rather than WriteEx.
        /// </summary>
        public static bool MoveFile(string from, string to)
        {
            Logger.Write($"Move file: {from} => {to}");
            try
            {
                if (!File.Exists(from))
                {
                    Logger.Write($"File doesn't exist");
                    return false;
                }
                else
                {
                    File.Move(from, to);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Write($"{ex.Message} {ex.StackTrace}");
                return false;
            }
        }
    }
}
