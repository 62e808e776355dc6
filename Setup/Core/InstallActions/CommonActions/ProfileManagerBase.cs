/*
 * Base for actions that manage Start-menu shortcuts: GetStartMenuFolder returns the per-user
 * folder, or for all users asks SHGetFolderPath, and RemoveAllLinks uses it to empty and remove
 * the product's shortcut folder.
 */
using Setup.Core.InstallActions.Base;
using Setup.Enums;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Setup.Core.InstallActions.CommonActions {
	public abstract class ProfileManagerBase : InstallAction {
		[DllImport("shfolder.dll", CharSet = CharSet.Unicode)]
		protected static extern int SHGetFolderPath(IntPtr owner, int folder, IntPtr token, int flags, StringBuilder path);

		public ProfileManagerBase(String initMessage) : base(initMessage) { }

		protected String GetStartMenuFolder(bool allUsers) {
			if (!allUsers) {
				return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
			}

			StringBuilder builder = new StringBuilder(260);

			// A zero return means success; any other result falls back to the per-user Start menu
			// path.
			if (SHGetFolderPath(IntPtr.Zero, 23, IntPtr.Zero, 0, builder) == 0) {
				return builder.ToString();
			}

			return Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);
		}

		protected void RemoveAllLinks() {
			// The all-users folder is chosen only when the configured installation type is
			// LocalMachine.
			String installStartLinkPath = Path.Combine(GetStartMenuFolder(Installer.Instance.Config.SelectedInstallationType == InstallationType.LocalMachine), "ZaltaVex Outlook Sync");
			if (!Directory.Exists(installStartLinkPath)) {
				Log.Instance.Write($"Skipping removal of links. Directory {installStartLinkPath} doesn't exist.");
				return;
			}

			Log.Instance.Write(String.Format("Removing links in {0}", installStartLinkPath));
			try {
				String[] links = Directory.GetFiles(installStartLinkPath);
				foreach (String link in links) {
					// Upper-casing makes the ".lnk" match case-insensitive; other files are left
					// in place.
					if (link.ToUpperInvariant().EndsWith(".LNK")) {
						Log.Instance.Write(String.Format("Deleting link {0}", link));
						Tools.DeleteFile(link);
					}
				}
			} catch (Exception exc) {
				Log.Instance.WriteException("Failed to remove all links", exc);
			}

			// Outside the try, so removal of the folder is still attempted after a deletion
			// failure.
			Tools.DeleteEmptyDirectory(installStartLinkPath);
		}
	}
}
