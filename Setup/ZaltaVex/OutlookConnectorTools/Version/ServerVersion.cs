using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZaltaVex.OutlookConnectorTools.Version {
    public class ServerVersion {
        public static String VersionStr {
            get {
                List<String> data = new List<String>(BuildDate.Version.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries));
                while (data.Count < 4) {
                    data.Add("0");
                }

                if (data.Count > 4) {
                    data.RemoveRange(4, data.Count - 4);
                }

                data[3] = BuildDate.RevNum;

                String suffix = BuildDate.IsRelease ? String.Empty : " (" + BuildDate.Date + ")";

                return String.Join(".", data.ToArray()) + suffix;
            }
        }

        /// <summary>
		///  strIndex (atring_var, index, delimiter)
		///  returns substring from text, that is delimitted by userdef. delimiter 
		///  and returns function value (last found substring). Index points to 
		///  the proper substring starting from index "index".
		/// </summary>
		private static String strIndex(String s, int i, Char delim) {
			if (String.IsNullOrEmpty(s))
				return "";
			String[] val = s.Split(delim);
			if (i >= val.Length)
				return "";
			return val[i];
		}

		/// <summary>
		///  strNumIndex (atring_var, index, delimiter)
		///  same as strIndex but returns value as Number
		/// </summary>
		private static Int64 strNumIndex(String s, int i, Char delim) {
			try {
				// Any part that is missing or is not a number counts as 0.
				return Convert.ToInt32(ServerVersion.strIndex(s, i, delim));
			} catch {
				return 0;
			}
		}

		/// <summary>
		///  IsExtendedForm(String_var)	tests if version is in extended form, eg:
		///  					containing branch name at end - "11.1.1.1-Trunk"
		/// </summary>
		private static bool IsExtendedForm(String ver) {
			// strNumIndex never returns a negative value, so this holds for every input, and the
			// checks on ext_a and ext_b always agree.
			return (ServerVersion.strNumIndex(ver, 3, '.') >= 0);
		}

		/// <summary>
		///  VersionToNum(String_var) returns version number of version in form of
		/// 			 MajorVersion.MinorVersion.ReleaseVersion-PatchLevel.BuildVersion
		/// </summary>
		private static Int64 VersionToNum(String ver) {
			// Weights the parts into one number. "11.1.2-3.4" gives 11*10^11 + 1*10^9 + 2*10^7 +
			// 3*10^5 + 4. A part too large for its slot overlaps the next one.
			Int64 verNum = 0;
			try {
				verNum += ServerVersion.strNumIndex(ver, 0, '.') * 100000000000; // Major version
				verNum += ServerVersion.strNumIndex(ver, 1, '.') * 1000000000;   // Minor version
				verNum += ServerVersion.strNumIndex(ServerVersion.strIndex(ver, 2, '.'), 0, '-') * 10000000;    // Release version
				verNum += ServerVersion.strNumIndex(ServerVersion.strIndex(ver, 2, '.'), 1, '-') * 100000;      // Patch level
				verNum += ServerVersion.strNumIndex(ver, 3, '.');                // Build version
			} catch {
				verNum = 0;
			}
			return verNum;
		}

		public enum ServerVersionResult { AlessB, AgreaterB, AequalB };

		// compares a with b and return result
		public static ServerVersion.ServerVersionResult CompareVersions(String a, String b) {
			return ServerVersion.CompareVersions(a, b, true);
		}

		// compares a with b and return result optionaly with/without branch name comparison
		public static ServerVersion.ServerVersionResult CompareVersions(String a, String b, bool comparenb) {
			switch (ServerVersion.Compare(a, b, comparenb)) {
				case -1: return ServerVersion.ServerVersionResult.AlessB;
				case 0: return ServerVersion.ServerVersionResult.AequalB;
				case 1: return ServerVersion.ServerVersionResult.AgreaterB;
			}
			// Never reached, since Compare returns only -1, 0 or 1.
			return ServerVersion.ServerVersionResult.AequalB;
		}

		/// <summary>
		///  Compare(a, b) compares versions a with b and returns result <-1,0,1>
		///  Equal means it has the same branch name (SVN only, GIT caes is not supported)
		/// </summary>
		public static int Compare(String a, String b) {
			return ServerVersion.Compare(a, b, true);
		}

		// Compares versions a with b. If comparenb is true then it also expects they have same branch
		// return values (-1 | 0 | 1)
		public static int Compare(String a, String b, bool comparenb) {
			// Only the text before the first space is the version; anything after it is the branch
			// name.
			bool ext_a = ServerVersion.IsExtendedForm(ServerVersion.strIndex(a, 0, ' '));
			bool ext_b = ServerVersion.IsExtendedForm(ServerVersion.strIndex(b, 0, ' '));

			if (ext_a != ext_b) {
				// if one is extended and other not than extended is bigger
				return ext_a ? 1 : -1;
			}

			Int64 numa = ServerVersion.VersionToNum(ServerVersion.strIndex(a, 0, ' '));
			Int64 numb = ServerVersion.VersionToNum(ServerVersion.strIndex(b, 0, ' '));

			if (comparenb && (numa == numb)) {
				// version are equal, compare the branches
				String branch_a = ServerVersion.strIndex(a, 1, ' ');
				String branch_b = ServerVersion.strIndex(b, 1, ' ');

				if (branch_a == branch_b) {
					return 0; // equal including branch name
				}

				// The version with no branch counts as higher than one that has a branch.
				if (branch_a == "") {
					// - after version is higher
					return 1; // a is higher
				}

				if (branch_b == "") {
					return -1; // b is higher
				}

				// String.Compare can return any negative or positive number, not only -1 or 1, so
				// only its sign is returned.
				return Math.Sign(String.Compare(branch_a, branch_b));
			}

			// compare numbers
			if (numa < numb) {
				return -1; // a less then b
			}
			if (numa > numb) {
				return 1; // a greater then b
			}
			return 0;
		}

		/// <summary>
		/// Today's local date as yyyy-MM-dd.
		/// </summary>
		public static String GetInstallDate() {
			DateTime dt = DateTime.Now;
			return String.Format("{0:yyyy-MM-dd}", dt);
		}
	}
}
