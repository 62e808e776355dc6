/*
 * Uninstall action that logs its localized start message when constructed; its Commit leaves the
 * system unchanged.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Zaltavex.GarviTra.Log;
using Setup.Core.InstallActions.Base;

namespace Setup.Core.InstallActions.Uninstall {
	public class LicenseDemote : InstallAction {
		private const String ZALTAVEX_BASE_URL = "https://licensing.vendor.example/license-api/client-licenses";
		private const String PRODUCT_CODE = "ZaltavexOsyncId";

		public LicenseDemote() : base(Localizer.Instance.GetText("LICENSE_DEMOTE", false)) { }

		public override void Commit() { }
	}
}
