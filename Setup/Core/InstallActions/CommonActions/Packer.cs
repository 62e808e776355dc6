/*
 * Parses one entry header from a packed data stream: ReadLine reads bytes up to ';' and matches
 * "#name-(size)-(flags)", where the comma-separated flags starting with "TV:" set the release
 * version and each "TD:" appends one directory level.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Setup.Core.InstallActions.CommonActions {
	public class Packer {
		public static bool ReadLine(Stream stream, out String fileName, out String releaseVersion, out String targetDir, out int size) {
			Boolean success = true;

			StringBuilder sb = new StringBuilder();
			Regex r = new Regex("#(?<FILENAME>.+)-\\((?<SIZE>.+)\\)-\\((?<DEPLOYFLAG>.+)\\)");

			fileName = null; releaseVersion = String.Empty; targetDir = String.Empty; size = 0;

			int entry = -1;
			// Each byte becomes one char; reaching end of stream leaves entry at -1, which makes
			// the call return false.
			while (stream.CanRead && ((entry = stream.ReadByte()) != ';' && entry != -1)) {
				sb.Append((char)entry);
			}

			if (entry != -1) {
				String line = sb.ToString();

				Match m = r.Match(line);
				if ((success = m.Success)) {
					fileName = m.Groups["FILENAME"].Value;
					// A non-numeric size returns false even though fileName has already been set.
					success = Int32.TryParse(m.Groups["SIZE"].Value, out size);

					// Example: flags "TV:2,TD:bin,TD:x64" give releaseVersion "2" and targetDir
					// "bin\x64\".
					String[] variables = m.Groups["DEPLOYFLAG"].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					StringBuilder tempTargetDir = new StringBuilder();
					foreach (String var in variables) {
						String type = var.Substring(0, 3);
						String value = var.Substring(3, var.Length - 3);

						switch (type) {
							case "TV:":
								releaseVersion = value;
								break;
							case "TD:":
								tempTargetDir.Append(String.Format("{0}\\", value));
								break;
						}
					}
					targetDir = tempTargetDir.ToString();
				}
			} else {
				success = false;
			}

			return success;
		}
	}
}
