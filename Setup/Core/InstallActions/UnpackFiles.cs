/*
 * Extracts packed files from the installer's streams into folders as an install action. Commit
 * picks the stream and target folder from the initialization mode and calls
 * UnpackFilesFromSelectedStream, which walks the stream record by record and passes each kept
 * record to ExtractFileFromStream. Folders and files go through the shared fsManip, and each
 * extracted path is also added to m_unpackedFileList, so Rollback can undo both; the
 * installer-wide UnpackedFiles list gets every extracted file too.
 */
using Zaltavex.GarviTra.Other;
using Setup.Core.InstallActions.Base;
using Setup.Core.InstallActions.CommonActions;
using System;
using System.IO;

namespace Setup.Core.InstallActions
{
    public class UnpackFiles : InstallAction
    {
        /// <summary>
        /// This is the stream that UnpackFilesFromSelectedStream and ExtractFileFromStream read.
        /// Commit sets it before each unpack call.
        /// </summary>
        private Stream m_selectedStream;
        private UnpackedFileList m_unpackedFileList = new UnpackedFileList();

        private FsManip fsManip = new FsManip();

        public UnpackFiles()
            : base(Localizer.Instance.GetText("UNPACK_FILES", false))
        {
        }
        public override void Commit()
        {
            try
            {
                Directory.CreateDirectory(Installer.Instance.Config.TempPath);

                string targetDirPath;
                // In an administrative install, extractDllFiles ends up false, so both the x64 and
                // the x86 pass copy records as stored, without decompression. The normal path
                // keeps it true and decompresses into TempPath.
                bool extractDllFiles = true;
                if (Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.AdministrativeInstall)
                {
                    m_selectedStream = Installer.Instance.X64Stream;
                    targetDirPath = fsManip.CreateDir(Installer.Instance.Config.SelectedFolderNormalized, "x64");
                    extractDllFiles = false;
                    UnpackFilesFromSelectedStream(targetDirPath, extractDllFiles);

                    m_selectedStream = Installer.Instance.X86Stream;
                    targetDirPath = fsManip.CreateDir(Installer.Instance.Config.SelectedFolderNormalized, "x86");
                }
                else
                {
                    m_selectedStream = Installer.Instance.DataStream;
                    targetDirPath = Installer.Instance.Config.TempPath;
                }

                UnpackFilesFromSelectedStream(targetDirPath, extractDllFiles);

                if (Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.AdministrativeInstall)
                {
                    m_unpackedFileList.Save();
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                // Exceptions from either pass land in these handlers, so a failure in the x64 pass
                // also prevents the x86 pass and the Save call.
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_DIRNOTFOUND");
                Installer.Instance.Installation.Fail();
            }
            catch (IOException ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_IOPROBLEM");
                Installer.Instance.Installation.Fail();
            }
            catch (NotSupportedException ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_NOTSUPPORTED");
                Installer.Instance.Installation.Fail();
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_UNAUTHORIZED");
                Installer.Instance.Installation.Fail();
            }
            catch (Exception ex)
            {
                Log.Instance.Write(string.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_GENERAL");
                Installer.Instance.Installation.Fail();
            }

            finally
            {
                Installer.Instance.FailUponRequest("UNPACK_FILES", ref m_lastError);
            }
        }


        public override void Rollback()
        {
            fsManip.Rollback();
            m_unpackedFileList.Rollback();
        }

        private void UnpackFilesFromSelectedStream(string installLocation, bool decompress)
        {
            // Rewinds so the walk always starts at the first record, whatever position earlier
            // reads left the stream at.
            m_selectedStream.Seek(0, SeekOrigin.Begin);

            string fileName;

            string fileConfiguration;
            string fileTargetDir;

            int fileSize;

            bool skipFile;
            string fileFullTargetPath;

            // Each ReadLine call gives one record header with name, configuration, target
            // subfolder and payload size. The loop ends when it returns false.
            while (Packer.ReadLine(m_selectedStream, out fileName, out fileConfiguration, out fileTargetDir, out fileSize))
            {
                // An administrative install keeps every record. Otherwise a record is kept when
                // its configuration is both, release for a release install, or debug for a debug
                // install; for example, debug with InstallDebugVersion false gives skipFile true.
                if (Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.AdministrativeInstall)
                {
                    skipFile = false;
                }
                else
                {
                    skipFile = !(fileConfiguration == "both" || (fileConfiguration == "release" && !Installer.Instance.Config.InstallDebugVersion) ||
                        ((fileConfiguration == "debug" && Installer.Instance.Config.InstallDebugVersion)));
                }

                if (skipFile)
                {
                    // A skipped record must still be passed over by its fileSize bytes, so that
                    // the next ReadLine starts at the following header.
                    m_selectedStream.Seek(fileSize, SeekOrigin.Current);
                    continue;
                }

                // The target subfolder is created through fsManip, and the path it returns is
                // joined with the file name.
                fileFullTargetPath = Path.Combine(fsManip.CreateDir(installLocation, fileTargetDir), fileName);

                Log.Instance.Write(string.Format("{0} {1}, {2}", decompress ? "Decompressing" : "Unpacking", fileName, fileFullTargetPath));
                ExtractFileFromStream(fileFullTargetPath, fileSize, decompress);

                m_unpackedFileList.Add(fileFullTargetPath, fileConfiguration, fileTargetDir);

                Installer.Instance.UnpackedFiles.Add(new Installer.UnpackedFile()
                {
                    SourceFullPath = fileFullTargetPath,
                    FileName = fileName,
                    TargetDir = fileTargetDir,
                });
            }
        }

        /// <summary>
        /// Copies size bytes from the current stream position. When decompress is true, the bytes
        /// go to a fresh temp file under TempPath and DecompressFile writes the result to
        /// targetFileName; otherwise they are copied straight to the target.
        /// </summary>
        private void ExtractFileFromStream(string targetFileName, int size, bool decompress)
        {
            string compressedPath = CustomPath.GetTempFileName(Installer.Instance.Config.TempPath);
            fsManip.CopyStreamPartToFile(m_selectedStream, size, decompress ? compressedPath : targetFileName);

            if (decompress)
            {
                fsManip.DecompressFile(compressedPath, targetFileName);
            }
        }
    }
}
