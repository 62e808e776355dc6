/*
 * Installs a shortcut that starts the profile manager executable with the --newprofile argument.
 * Unless told not to, it also opens the profile manager folder and the Profiles folder to every
 * user. Commit first calls RemoveAllLinks, then creates the folders through one FsManip instance,
 * builds the shortcut through the nested COM shell-link interfaces, and finally adds access rules
 * through GrantPermissions. Rollback hands undo to that same FsManip instance. Every failure path
 * marks the installation as failed, and the finally block passes the stored error to
 * FailUponRequest.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Windows.Forms;
using System.Text;
using Setup.Core.InstallActions.CommonActions;

namespace Setup.Core.InstallActions
{
    public class AddProfileManager : ProfileManagerBase
    {
        /// <summary>
        /// Shared by Commit and CreateShortcut, which create directories and register the start
        /// menu shortcut through it. Rollback delegates to this same instance, so it must not be
        /// replaced between Commit and Rollback.
        /// </summary>
        private FsManip fsManip = new FsManip();

        public AddProfileManager() : base(Localizer.Instance.GetText("ADD_PROFILE_MANAGER"))
        {
        }

        public override void Commit()
        {
            Log.Instance.Write("Registering profile manager shortcut");
            try
            {
                RemoveAllLinks();

                // The returned path is used below in three ways: as the executable's folder, as
                // the shortcut's working directory, and as the folder whose access rules are
                // widened.
                string targetFolder = fsManip.CreateDir(Installer.Instance.Config.SelectedFolder, "Profile Manager");
                // The start menu root depends on the installation type. The argument is true only
                // for a LocalMachine installation; every other installation type passes false.
                string menuDir = fsManip.CreateDir(GetStartMenuFolder(Installer.Instance.Config.SelectedInstallationType == Enums.InstallationType.LocalMachine), "ZaltaVex Outlook Sync");

                Log.Instance.Write("Creating shortcuts " + menuDir);
                // The arguments map to CreateShortcut in this order: the menu folder, the icon
                // path (the executable itself), the link file name, the folder that receives the
                // first saved copy, the target's folder and file name, and the command-line
                // arguments.
                if (!CreateShortcut(menuDir, Path.Combine(targetFolder, "OutlookSyncProfileManager.exe"), "ZaltaVex Profile Manager.lnk", targetFolder, targetFolder, "OutlookSyncProfileManager.exe", "--newprofile"))
                {
                    // A false result means the COM object lacked one of the needed interfaces. The
                    // return still runs the finally block, so FailUponRequest is called on this
                    // path as well.
                    Installer.Instance.Installation.Fail();
                    Log.Instance.Write(String.Format("Unable to create profile manager.lnk"));
                    return;
                }

                // Permissions are granted only when nothing earlier in the installation has failed
                // and the no-profile-manager switch is absent. Otherwise Commit ends after
                // creating the shortcut.
                if (Installer.Instance.Installation.Succeeded() && !Installer.Instance.Arguments.ArgNoProfileManager)
                {
                    try
                    {
                        // WorldSid is the built-in Everyone group, so both rules below apply to
                        // every account on the machine.
                        SecurityIdentifier everyoneSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                        // ObjectInherit plus ContainerInherit with PropagationFlags.None makes the
                        // rule apply to the folder itself, its files and all its subfolders,
                        // including ones created later.
                        FileSystemAccessRule execRule = new FileSystemAccessRule(everyoneSID, FileSystemRights.ExecuteFile, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);

                        Log.Instance.Write(String.Format("Granting permission for profile manager {0}", targetFolder));
                        if (!GrantPermissions(execRule, targetFolder))
                        {
                            Installer.Instance.Installation.Fail();
                            Log.Instance.Write(String.Format("Granting permissions failed"));
                            return;
                        }

                        // Users get read, write and delete on profile data, but neither execute
                        // nor the right to change permissions. ReadPermissions only lets them view
                        // the access list.
                        FileSystemRights profileRights = FileSystemRights.ReadPermissions | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ReadData | FileSystemRights.WriteData |
                                                         FileSystemRights.ReadAttributes | FileSystemRights.Delete;

                        FileSystemAccessRule profileRule = new FileSystemAccessRule(everyoneSID, profileRights, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow);
                        // The Profiles folder sits beside Profile Manager under the selected
                        // installation folder. It is created through fsManip like the other
                        // folders.
                        string profilesPath = fsManip.CreateDir(Installer.Instance.Config.SelectedFolder, "Profiles");

                        Log.Instance.Write(String.Format("Granting permission for profiles {0}", profilesPath));
                        if (!GrantPermissions(profileRule, profilesPath))
                        {
                            Installer.Instance.Installation.Fail();
                            Log.Instance.Write(String.Format("Granting permissions failed"));
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception from building the SID or from reading or writing an access
                        // list is logged and marks the installation failed. m_lastError is not set
                        // here, so FailUponRequest receives whatever value it already held.
                        Log.Instance.WriteException("Granting permissions failed", ex);
                        Installer.Instance.Installation.Fail();
                    }
                }
            }
            catch (DirectoryNotFoundException directoryNotFoundException)
            {
                // DirectoryNotFoundException derives from IOException, so its handler must stay
                // ahead of the IOException one or it would never be reached. Each handler stores a
                // different localized message.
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
                // Runs on every exit path, including the early returns above. m_lastError is
                // passed by reference, so FailUponRequest can read or change the stored message.
                Installer.Instance.FailUponRequest("ADD_PROFILE_MANAGER", ref m_lastError);
            }
        }

        public override void Rollback()
        {
            // Undo relies only on what fsManip recorded during Commit.
            fsManip.Rollback();
        }

        /// <summary>
        /// Creates one shell link object and sets its target, arguments, optional icon and working
        /// directory. It then saves the link twice under linkName: once into linkDirectory and once
        /// into menuDirectory, and only the menu copy is handed to fsManip. Returns false only when
        /// the object lacks one of the two interfaces; other errors surface as exceptions caught in
        /// Commit.
        /// </summary>
        private bool CreateShortcut(string menuDirectory, string iconPath, string linkName, string linkDirectory, string fileDir, string fileName, string fileArgs)
        {
            Log.Instance.Write("Creating shortcut: " + menuDirectory + ", " + linkName + ", " + linkDirectory + ", " + fileDir + ", " + fileName + ", " + fileArgs);

            // GetTypeFromCLSID looks up the registered COM class with this class ID and Activator
            // creates an instance of it. The same object is then cast to both interfaces below.
            object shellLink = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("00021401-0000-0000-C000-000000000046")));
            if (!(shellLink is IShellLinkW link))
            {
                return false;
            }

            if (!(shellLink is IPersistFile file))
            {
                return false;
            }

            // With fileDir C:\App\Profile Manager and fileName OutlookSyncProfileManager.exe, the
            // link target becomes C:\App\Profile Manager\OutlookSyncProfileManager.exe.
            string shortcutTarget = Path.Combine(fileDir, fileName);
            link.SetPath(shortcutTarget);
            link.SetArguments(fileArgs);

            // A null or empty iconPath skips setting an icon. Index 0 selects the first icon
            // resource in the given file.
            if (!String.IsNullOrEmpty(iconPath))
            {
                link.SetIconLocation(iconPath, 0);
            }

            link.SetWorkingDirectory(fileDir);

            string shortcutProfilePath = Path.Combine(linkDirectory, linkName);
            // Save writes the object's current settings, so every setter above must run before
            // this call. The true flag makes the saved file the object's current file.
            file.Save(shortcutProfilePath, true);
            link.SetPath(shortcutProfilePath);
            link.SetWorkingDirectory(fileDir);

            // use the 'fsManip' object to add the created shortcut to the list of created files for the installer destined to possible rollback
            string shortcutMenuPath = Path.Combine(menuDirectory, linkName);
            file.Save(shortcutMenuPath, true);
            fsManip.AddCreatedFile(shortcutMenuPath);

            return true;
        }

        /// <summary>
        /// Adds the given rule to the directory's existing access list and writes the list back, so
        /// existing entries are kept. Returns false without changing anything when path is null or
        /// empty or when no security object comes back. Exceptions from reading or writing the list
        /// propagate to the caller.
        /// </summary>
        private bool GrantPermissions(FileSystemAccessRule fileSystemAccessRule, string path)
        {
            // if granting the permissions is not successful  , return false
            bool result = true;

            if (!String.IsNullOrEmpty(path))
            {
                DirectorySecurity dirSecurity = Directory.GetAccessControl(path);

                if (dirSecurity != null)
                {
                    // The rule changes only the in-memory copy; nothing reaches the disk until
                    // SetAccessControl on the next line.
                    dirSecurity.AddAccessRule(fileSystemAccessRule);
                    Directory.SetAccessControl(path, dirSecurity);
                }
                else
                {
                    result = false;
                    Log.Instance.Write(string.Format("Cannot obtain security rules for directory {0}", path));
                }
            }
            else
            {
                result = false;
                Log.Instance.Write(String.Format("Requested path is empty"));
            }

            return result;
        }

        /// <summary>
        /// Holds the two 32-bit halves of a file time. Sequential layout keeps the field order when
        /// the struct is marshalled inside WIN32_FIND_DATA.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FILETIME
        {
            public int dwLowDateTime;
            public int dwHighDateTime;
        }

        /// <summary>
        /// The Guid must match the interface's registered ID, because casting a COM object to a
        /// ComImport interface queries for exactly that ID.
        /// </summary>
        [ComImportAttribute]
        [GuidAttribute("0000010c-0000-0000-c000-000000000046")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        interface IPersist
        {
            [PreserveSig]
            void GetClassID(out Guid pClassID);
        }

        /// <summary>
        /// IUnknown-based interop interfaces do not inherit the base's slots, so GetClassID is
        /// redeclared with new as the first member. Member order maps to the native slots and must
        /// not change.
        /// </summary>
        [ComImportAttribute]
        [GuidAttribute("0000010b-0000-0000-C000-000000000046")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPersistFile : IPersist
        {
            new void GetClassID(out Guid pClassID);
            [PreserveSig]
            int IsDirty();

            [PreserveSig]
            void Load([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);

            [PreserveSig]
            void Save([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [In, MarshalAs(UnmanagedType.Bool)] bool fRemember);

            [PreserveSig]
            void SaveCompleted([In, MarshalAs(UnmanagedType.LPWStr)] string pszFileName);

            [PreserveSig]
            void GetCurFile([In, MarshalAs(UnmanagedType.LPWStr)] string ppszFileName);
        }

        /// <summary>
        /// Calls through this interface are dispatched by position, not by name. The methods must
        /// therefore stay in this exact order and count, including the unused ones. Members without
        /// PreserveSig turn a failing result code into an exception.
        /// </summary>
        [ComImportAttribute]
        [GuidAttribute("000214F9-0000-0000-C000-000000000046")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellLinkW
        {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, out WIN32_FIND_DATA pfd, SLGP_FLAGS fFlags);
            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);
            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);
            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);
            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);
            void Resolve(IntPtr hwnd, SLR_FLAGS fFlags);
            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Bit flags for GetPath's last parameter; they combine with bitwise OR.
        /// </summary>
        [Flags]
        private enum SLGP_FLAGS
        {
            SLGP_SHORTPATH = 0x1,
            SLGP_UNCPRIORITY = 0x2,
            SLGP_RAWPATH = 0x4
        }

        /// <summary>
        /// Bit flags for Resolve's second parameter; they combine with bitwise OR.
        /// </summary>
        [Flags]
        enum SLR_FLAGS
        {
            SLR_NO_UI = 0x1,
            SLR_ANY_MATCH = 0x2,
            SLR_UPDATE = 0x4,
            SLR_NOUPDATE = 0x8,
            SLR_NOSEARCH = 0x10,
            SLR_NOTRACK = 0x20,
            SLR_NOLINKINFO = 0x40,
            SLR_INVOKE_MSI = 0x80
        }

        /// <summary>
        /// Receives file details from GetPath. Sequential layout keeps the field order, and the two
        /// string fields are marshalled inline as fixed-length character arrays of the stated
        /// sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WIN32_FIND_DATA
        {
            public int fileAttributes;
            public FILETIME creationTime;
            public FILETIME lastAccessTime;
            public FILETIME lastWriteTime;
            public int nFileSizeHigh;
            public int nFileSizeLow;
            public int dwReserved0;
            public int dwReserved1;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string cFileName;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
            public string cAlternateFileName;
        }
    }
}
