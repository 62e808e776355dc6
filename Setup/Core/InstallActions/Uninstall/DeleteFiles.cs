/*
 * Uninstall step that deletes the installed files: Decompress rewinds the shared installer data
 * stream and lists each packed file's relative path, and Commit deletes those files under the
 * previous install location, clears known folders by extension, log directories and language
 * folders, handles the uninstaller, and finally removes emptied directories. Any exception outside
 * the inner handlers stops the remaining steps and is stored as LastError.
 */
using Setup.Core.InstallActions.Base;
using Setup.Core.InstallActions.CommonActions;
using System;
using System.Collections.Generic;
using System.IO;

namespace Setup.Core.InstallActions.Uninstall {
	public class DeleteFiles : InstallAction {
		private Stream m_selectedStream;
		/// <summary>
		/// Relative paths (target directory plus file name) filled by Decompress.
		/// </summary>
		private List<String> m_unpackedFiles = new List<String>();

		public DeleteFiles() : base(Localizer.Instance.GetText("DELETE_FILES",false)) { }

		public override void Commit() {
			Log.Instance.Write("Going to delete installed files.");

			try {
				String installLocation = Installer.Instance.Config.PreviousInstallLocation;
				m_selectedStream = Installer.Instance.DataStream;
				// Must run before the loop, which iterates the list it fills.
				Decompress();

				String fullFilePath = null;
				foreach (String unpackedFile in m_unpackedFiles) {
					try {
						fullFilePath = String.Format("{0}\\{1}", installLocation, unpackedFile);
						Log.Instance.Write(String.Format("Delete file: {0}", fullFilePath));
						 File.Delete(fullFilePath);
					} catch (Exception e) {
						Log.Instance.Write(String.Format("Error: {0} {1}", e.Message, e.StackTrace));

						// A file that cannot be deleted is moved into the temp folder under the
						// same relative path; if the move fails, the exception reaches the outer
						// catch and ends the whole Commit.
						if (!String.IsNullOrEmpty(fullFilePath)) {
							String moveIt = String.Format("{0}\\{1}", Path.GetTempPath(), unpackedFile);
							Log.Instance.Write(String.Format("Move file {0} => {1}", fullFilePath, moveIt));
							// File.Move does not create missing directories, so the target's
							// folder is created first.
							Directory.CreateDirectory(Path.GetDirectoryName(moveIt));
							File.Move(fullFilePath, moveIt);
						}
					}
				}

				ClearFilesAndFolder(String.Format("{0}\\Profiles", installLocation), ".zaltavexosp");

				// The language subfolders go first so that Documentation can be empty when
				// ClearFilesAndFolder checks it.
				Tools.DeleteEmptyDirectory(Path.Combine(installLocation, "Documentation\\en"));
				Tools.DeleteEmptyDirectory(Path.Combine(installLocation, "Documentation\\fr"));
				ClearFilesAndFolder(String.Format("{0}\\Documentation", installLocation), ".lnk");

				ClearFilesAndFolder(String.Format("{0}\\Profile Manager", installLocation), ".exe");
				ClearFilesAndFolder(String.Format("{0}\\Profile Manager", installLocation), ".lnk");

				ClearFilesAndFolder(String.Format("{0}\\Sounds", installLocation), ".wav");

				ClearPotentialFile(String.Format("{0}\\Redemption64.dbg", installLocation));
				ClearPotentialFile(String.Format("{0}\\Redemption64.map", installLocation));
				ClearPotentialFile(String.Format("{0}\\Redemption.map", installLocation));
				ClearPotentialFile(String.Format("{0}\\internalreleasenotes.txt", installLocation));

				// Remove logs
				if (Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.DeleteLogsDirectory(Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.GetOldLogsDirectory())) {
					// Reached only when the old logs directory was deleted; its parent is then
					// removed if empty.
					String logsDirectory = Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.GetOldLogsParentDirectory();
					Log.Instance.Write(String.Format("Delete empty old logs directory: {0}", logsDirectory));
					Tools.DeleteEmptyDirectory(logsDirectory);
				}
				Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.DeleteLogsDirectory(Zaltavex.OutlookConnectorStorage.Settings.LogsPaths.GetNewLogsDirectory());

				// Languages
				try {
					String pluginLangPath = String.Format("{0}\\PluginLang", installLocation);
					foreach (String langDirPath in Directory.GetDirectories(pluginLangPath)) {
						ClearFilesAndFolder(langDirPath, ".xml");
					}

					Tools.DeleteEmptyDirectory(pluginLangPath);
				} catch (Exception e) { Log.Instance.Write(String.Format("{0} {1}", e.Message, e.StackTrace)); }

				String uninstallFilePath = Path.Combine(installLocation, "Uninstall\\OutlookSync.exe");
				// When RegisterInstaller is set, the uninstaller executable is moved to the
				// configured temp path instead of being deleted.
				if (!Installer.Instance.Config.RegisterInstaller) {
					Tools.DeleteFile(uninstallFilePath);
				} else {
					String moveIt = Path.Combine(Installer.Instance.Config.TempPath, "OutlookSync.exe");
					Tools.MoveFile(uninstallFilePath, moveIt);
				}

				Tools.DeleteEmptyDirectory(Path.Combine(installLocation, "Uninstall"));
				// Order matters: the install root can be empty only after its subfolders have been
				// removed.
				Tools.DeleteEmptyDirectory(installLocation);
			} catch (Exception e) {
				Log.Instance.Write(String.Format("{0}, stack: {1}", e.Message, e.StackTrace));
				m_lastError = e.Message;
				return;
			}
		}

		private void ClearPotentialFile(String fullPath) {
			try {
				File.Delete(fullPath);
			} catch (Exception e) {
				Log.Instance.Write(String.Format("{0}, stack: {1}", e.Message, e.StackTrace));
			}
		}

		/// <summary>
		/// Deletes files whose extension equals the given one exactly, case included (".wav" but
		/// not ".WAV"), then deletes the folder only if no files remain; errors, including a
		/// missing folder, are logged and swallowed.
		/// </summary>
		private void ClearFilesAndFolder(String fullPath, String extension) {
			try {
				String[] arrayFiles = Directory.GetFiles(fullPath);
				if (arrayFiles != null) {
					foreach (String file in arrayFiles) {
						String fileExt = Path.GetExtension(file);
						if (Path.GetExtension(file) == extension) {
							Log.Instance.Write(String.Format("Delete file: {0}", file));
							File.Delete(file);
						}
					}
				}
				// Not remove deliberately, if it's not empty.
				if (Directory.Exists(fullPath)) {
					if (Directory.GetFiles(fullPath)?.Length == 0) {
						Log.Instance.Write(String.Format("Delete directory: {0}", fullPath));
						Directory.Delete(fullPath);
					} else {
						Log.Instance.Write(String.Format("Skipping removal of directory: {0}. It is not empty.", fullPath));
					}
				}
			} catch (Exception e) { Log.Instance.Write(String.Format("Error: {0}", e.ToString())); }
		}

		/// <summary>
		/// Each header is followed by size payload bytes, which Seek skips; a header with TD:bin
		/// and name a.dll adds "bin\a.dll". The loop ends at the first unparsable header or at end
		/// of stream.
		/// </summary>
		private void Decompress() {
			m_selectedStream.Seek(0, SeekOrigin.Begin);

			string fileName, version, targetDir;
			int size;
			while (Packer.ReadLine(m_selectedStream, out fileName, out version, out targetDir, out size)) {
				m_selectedStream.Seek(size, SeekOrigin.Current);
				m_unpackedFiles.Add(String.Format("{0}{1}", targetDir, fileName));
			}
		}
	}
}
