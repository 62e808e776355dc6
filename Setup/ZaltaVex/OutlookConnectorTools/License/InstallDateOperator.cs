using System;
using System.IO;
using Zaltavex.GarviTra.Log;
using Setup.Core;

namespace ZaltaVex.OutlookConnectorTools.License
{
	/// <summary>
	/// Works out the earliest known install date from registry, folder and database sources.
	/// </summary>
	public static class InstallDateOperator {
		/// <summary>
		/// Delegate for method <see cref="GetDirectoryDateTime"/> and <see cref="GetFileDateTime"/>.
		/// </summary>
		/// <param name="path">Path to either directory or file.</param>
		/// <returns>DateTime's in <see cref="Nullable{T}"/>, because sometimes them couldn't be read.</returns>
		private delegate Nullable<DateTime> GetFsEntryDateTimeDelegate(String path);

		/// <summary>
		/// Returns oldest date time from string input values. It's DateTimes serialized to string with
		/// <see cref="ConstructDateTime(DateTime)"/> method.
		/// </summary>
		/// <returns>date time.</returns>
		public static String GetOlderDate(String inputTime1, String inputTime2)
		{
			// Returns the earlier of two "yyyy-MM-dd" strings; an unreadable input is ignored. If
			// both are unreadable the result is null.
			Nullable<DateTime> updatedTime = null;

			Nullable<DateTime> time1 = ConstructDateTime(inputTime1);
			Nullable<DateTime> time2 = ConstructDateTime(inputTime2);

			if (time1 != null && time2 != null) {
				// On equal dates the first one is kept.
				if (time1.Value.CompareTo(time2.Value) <= 0) {
					updatedTime = new Nullable<DateTime>(time1.Value);
				} else {
					updatedTime = new Nullable<DateTime>(time2.Value);
				}
			} else if (time1 != null) {
				updatedTime = time1;
			} else if (time2 != null) {
				updatedTime = time2;
			}

			if (updatedTime != null) {
				return ConstructDateTime(updatedTime.Value);
			}

			return null;
		}

		/// <summary>
		/// Serializes date time to string in format YYYY-MM-dd.
		/// </summary>
		/// <param name="time">date time to transform</param>
		/// <returns>date time in string.</returns>
		public static String ConstructDateTime(DateTime time) {
			// Uses the current culture, so the date separator can vary.
			return String.Format("{0:yyyy-MM-dd}", time);
		}

		/// <summary>
		/// Deserializes string to date time.
		/// </summary>
		/// <param name="installDate">string date time in format YYY-MM-dd</param>
		/// <returns>if <paramref name="installDate"/> is valid it returns date time, otherwise null.</returns>
		public static Nullable<DateTime> ConstructDateTime(String installDate) {
			// "2020-05-07" parses to 7 May 2020. Anything else, including a string with fewer than
			// three parts, is logged and gives null.
			try {
				if (!String.IsNullOrEmpty(installDate)) {
					String[] ymd = installDate.Split('-');
					return new Nullable<DateTime>(new DateTime(int.Parse(ymd[0]), int.Parse(ymd[1]), int.Parse(ymd[2])));
				}
			} catch (Exception exc) {
				Logger.WriteEx(String.Format("Failed to construct DateTime from {0}", installDate), exc);
			}

			return null;
		}

		/// <summary>
		/// Gets installation date from registry, database or installation folder.
		/// </summary>
		/// <param name="installLocation">Installation path</param>
		/// <param name="databasePath">path to database.</param>
		/// <returns>install date.</returns>
		public static String GetInstallDate(String installLocation, String databasePath) {
			// Used when no source gives a readable date.
			String defaultValue = "1990-01-01";
			try {
				String localMachineDate = RegistryOperations.ReadRegistryInstallDate(RegistryOperations.Location.LocalMachine);
				String currentUserDate = RegistryOperations.ReadRegistryInstallDate(RegistryOperations.Location.CurrentUser);
				String filesystemDate = GetFsEntryDate(installLocation, GetDirectoryDateTime);
				String databaseDate = GetFsEntryDate(databasePath, GetFileDateTime);

				// Folds all four sources into the oldest date, skipping any that are missing.
				String installDate = GetOlderDate(GetOlderDate(GetOlderDate(localMachineDate, currentUserDate), filesystemDate), databaseDate);
				return installDate == null ? defaultValue : installDate;
			} catch (Exception exc) {
				Logger.WriteEx("Failed to read install date", exc);
				return defaultValue;
			}
		}

		private static Nullable<DateTime> GetFileDateTime(String path) {
			if (!File.Exists(path)) {
				return null;
			}

			// Creation time is the local time.
			return new Nullable<DateTime>(File.GetCreationTime(path));
		}

		private static Nullable<DateTime> GetDirectoryDateTime(String path) {
			if (!Directory.Exists(path)) {
				return null;
			}

			return new Nullable<DateTime>(Directory.GetCreationTime(path));
		}

		private static String GetFsEntryDate(String path, GetFsEntryDateTimeDelegate GetFsEntryDateTime) {
			Nullable<DateTime> time = GetFsEntryDateTime.Invoke(path);
			// The HasValue test repeats the null test.
			if (time != null && time.HasValue) {
				return ConstructDateTime(time.Value);
			}

			return null;
		}
	}
}
