/*
 * Copies the product's files into the selected installation folder, sending every directory and
 * file through one FsManip instance that Rollback delegates to. An administrative install extracts
 * the installer's resources into a Resources subfolder through the nested ResourceManip. It then
 * places a copy of Setup.exe from there at the top of the installation folder. Any other install
 * copies each unpacked file into its target subfolder. When the installer is to be registered, it
 * also copies the running installer into an Uninstall subfolder. Exceptions map to localized
 * messages, and FailUponRequest runs at the end.
 */
using System;
using System.IO;
using System.Reflection;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions
{
    public class CopyFiles : InstallAction
    {
        private FsManip fsManip = new FsManip();

        public CopyFiles() : base(Localizer.Instance.GetText("COPY_FILES"))
        {
        }

        public override void Commit()
        {
            Log.Instance.Write("Commiting copy files");
            try
            {
                if (Installer.Instance.Config.InitializeAs == InstallerConfig.Initialization.AdministrativeInstall)
                {
                    ResourceManip resourceManip = new ResourceManip();
                    resourceManip.CopyResources(fsManip);

                    // This must follow CopyResources, because the file it points to is one of the
                    // resources written there.
                    string installerToCopy = Path.Combine(Path.Combine(Installer.Instance.Config.SelectedFolder, resourceManip.ResourcesDirName), "Setup.exe");
                    string installerAimedPath = Path.Combine(Installer.Instance.Config.SelectedFolder, "OutlookSync.exe");

                    fsManip.CopyFile(installerToCopy, installerAimedPath);

                    Log.Instance.Write(String.Format("Copied slim installer to {0}", installerAimedPath));
                }
                else
                {
                    foreach (Installer.UnpackedFile file in Installer.Instance.UnpackedFiles)
                    {
                        // CreateDir returns the directory used to build the target. For example,
                        // TargetDir bin and FileName a.dll give SelectedFolder\bin\a.dll.
                        string targetDir = fsManip.CreateDir(Installer.Instance.Config.SelectedFolder, file.TargetDir);
                        string target = String.Format(@"{0}\{1}", targetDir, file.FileName);
                        fsManip.CopyFile(file.SourceFullPath, target);
                    }

                    if (Installer.Instance.Config.RegisterInstaller)
                    {
                        // Places the running installer at
                        // SelectedFolder\Uninstall\OutlookSync.exe.
                        CopyItself("Uninstall", Installer.Instance.Config.ExeName, "OutlookSync.exe");
                    }
                }
            }
            catch (DirectoryNotFoundException directoryNotFoundException)
            {
                // Handlers run from most to least specific. DirectoryNotFoundException derives
                // from IOException, so its handler must stay first.
                Log.Instance.Write(String.Format("{0} {1}", directoryNotFoundException.Message, directoryNotFoundException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_DIRNOTFOUND");
                Installer.Instance.Installation.Fail();
            }
            catch (IOException ioException)
            {
                Log.Instance.Write(String.Format("{0} {1}", ioException.Message, ioException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_IOPROBLEM");
                Installer.Instance.Installation.Fail();
            }
            catch (NotSupportedException notSupportedException)
            {
                Log.Instance.Write(String.Format("{0} {1}", notSupportedException.Message, notSupportedException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_NOTSUPPORTED");
                Installer.Instance.Installation.Fail();
            }
            catch (UnauthorizedAccessException unauthorizedException)
            {
                Log.Instance.Write(String.Format("{0} {1}", unauthorizedException.Message, unauthorizedException.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_UNAUTHORIZED");
                Installer.Instance.Installation.Fail();
            }
            catch (Exception ex)
            {
                Log.Instance.Write(String.Format("{0} {1}", ex.Message, ex.StackTrace));
                m_lastError = Localizer.Instance.GetText("EXCP_GENERAL");
                Installer.Instance.Installation.Fail();
            }
            finally
            {
                Installer.Instance.FailUponRequest("COPY_FILES", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            fsManip.Rollback();
        }

        /// <summary>
        /// Copies Config.ExeName into SelectedFolder\targetFolder. The source is always
        /// Config.ExeName; exeName only supplies the target file name when targetFilename is null.
        /// </summary>
        private void CopyItself(string targetFolder, string exeName, string targetFilename = null)
        {
            Log.Instance.Write("Copying itself");

            string dir = fsManip.CreateDir(Installer.Instance.Config.SelectedFolder, targetFolder);
            string target = String.Format(@"{0}\{1}", dir, targetFilename == null ? Path.GetFileName(exeName) : targetFilename);
            fsManip.CopyFile(Installer.Instance.Config.ExeName, target);
        }

        /// <summary>
        /// Lists and reads installer resources from one of two sources. If the file named by
        /// GetResourceAssemblyName exists, its embedded resources are used; otherwise the plain
        /// files in a Resources folder are used. GetResourceNameList must run before
        /// GetResourceStream, because it sets setupDll, which decides where streams are read from.
        /// </summary>
        private class ResourceManip
        {
            readonly String setupDatName = Installer.GetResourceAssemblyName(); // holds the name of the resource from the assembly (located in cache), containing the registered resources to install
            private System.Reflection.Assembly setupDll = null; // holds the EXE/DLL containing the registered resources to install (this is the cached Setup.dll)

            public String ResourcesDirName
            {
                get
                {
                    // return the name of the directory holding the installer resources (alongside the installer's executable)
                    return "Resources";
                }
            }

            private String[] GetResourceNameList()
            {
                // File.Exists here and Directory.Exists below resolve relative names against the
                // current working directory.
                if (File.Exists(setupDatName))
                {
                    // Loading the assembly also switches GetResourceStream to embedded resources
                    // for the rest of this object's life.
                    setupDll = System.Reflection.Assembly.LoadFrom(setupDatName);

                    // return all resource names currently embeded in the cached DLL 
                    return setupDll.GetManifestResourceNames();
                }
                else if (Directory.Exists(this.ResourcesDirName))
                {
                    String[] resourceFileNames = Directory.GetFiles(this.ResourcesDirName); // variable for storing the list of resources

                    // get real file names
                    for (int i = 0; resourceFileNames.Length > i; i++)
                    {
                        resourceFileNames[i] = Path.GetFileName(resourceFileNames[i]);
                    }

                    // since the resources are standalone files and not embedded resources,
                    // return the file names
                    return resourceFileNames;
                }

                // When neither source exists, the result is null. CopyResources then throws while
                // enumerating it, and Commit's general handler stores the general error message.
                return null;
            }

            // get a stream for the resource with the given resource name
            private System.IO.Stream GetResourceStream(String resourceName)
            {
                // setupDll is non-null only after GetResourceNameList found the assembly.
                // Otherwise the name is opened read-only as Resources\name, relative to the
                // working directory.
                if (setupDll != null)
                {
                    // get resource with the given name from the embedded resource list
                    return Tools.GetStream(resourceName, setupDll);
                }
                else
                {
                    // get resource with the given name from the plain file list
                    return new System.IO.FileStream(String.Format(@"{0}\{1}", this.ResourcesDirName, resourceName), System.IO.FileMode.Open, FileAccess.Read);
                }
            }

            /// <summary>
            /// Writes each listed resource, except the excluded ones, into
            /// SelectedFolder\Resources. Each target file name comes from
            /// Installer.ResourceNameToFileName, and writing goes through the caller's fsManip.
            /// </summary>
            public void CopyResources(FsManip fsManip)
            {
                Log.Instance.Write("Copying Resources Started");

                String[] resourceNames = this.GetResourceNameList();

                // list of resources to NOT be copied
                string[] notToCopyList =
                    new String[] {
                    String.Format("{0}.Resources.setup.x86.dat", Installer.GetResourceSourceName()),
                    String.Format("{0}.Resources.setup.x64.dat", Installer.GetResourceSourceName()),
                    String.Format("{0}.Properties.Resources.resources", Installer.GetResourceSourceName()),
                    String.Format("{0}.Forms.", Installer.GetResourceSourceName()),
                    String.Format("{0}.Lang.", Installer.GetResourceSourceName()),
                    String.Format("DeployOutlookAddIn.Forms.")
                    };

                String targetDir = fsManip.CreateDir(Installer.Instance.Config.SelectedFolder, this.ResourcesDirName);

                // copy all resources in place for an admin install
                foreach (String resourceName in resourceNames)
                {
                    // do not copy setup library ! ! ! it is already in the current working dir ! ! !
                    if (Array.Exists(notToCopyList, delegate (String s) { return resourceName.StartsWith(s); }))
                    {
                        // Exclusion is by prefix, and entries ending in a dot skip a whole
                        // namespace. With source name N, N.Forms.Main.resources is skipped while
                        // N.Resources.other.dat is copied.
                        Log.Instance.Write(String.Format("Skipped copy of resource: {0}", resourceName));
                        continue;
                    }

                    // copy resource
                    System.IO.Stream resourceStream = this.GetResourceStream(resourceName);

                    String targetFilename = Path.Combine(targetDir, Installer.ResourceNameToFileName(resourceName));
                    Log.Instance.Write(String.Format("Copying resource {0}", resourceName));
                    fsManip.CopyStreamToFile(resourceStream, targetFilename);
                }

                Log.Instance.Write("Copying Resources Completed");
            }
        }
    }
}
