/*
 * Uninstall action that removes the Start-menu shortcuts through the shared base helper, logging
 * any exception instead of letting it leave Commit.
 */
using Setup.Core.InstallActions.CommonActions;
using System;

namespace Setup.Core.InstallActions.Uninstall {
	public class RemoveProfileManager : ProfileManagerBase {
		public RemoveProfileManager() : base(Localizer.Instance.GetText("REMOVE_PROFILE_MANAGER",false)) { }

		public override void Commit() {
			try {
				RemoveAllLinks();
			} catch (Exception exc) {
				Log.Instance.WriteException("Failed to remove profile manager.", exc);
			}
		}
	}
}
