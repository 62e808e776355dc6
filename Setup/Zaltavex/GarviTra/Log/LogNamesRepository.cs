/*
 * Builds names for log files and log directories from the current local time, with a counter that
 * steps past names already on disk, and formats time stamps for log lines. The work happens in
 * static members. The directory name is computed once and cached in shared static fields. Later
 * calls reuse it until a free name is found or force is passed.
 */
namespace Zaltavex.GarviTra.Log
{
	#region using

	using System;
	using System.IO;
	using System.Text.RegularExpressions;

	#endregion

	public class LogNamesRepository
	{
		#region static methods
		/// <summary>
		/// Argument 0 is the time and argument 1 the collision counter.
		/// </summary>
		public static string FileNameFormat = "{0:MM_dd_yyyy_hh_mm_ss}__{1}.txt";
		/// <summary>
		///	gets the file name
		/// <returns>generated file name</returns>
		/// </summary>
		public static string GetFileName()
		{
			DateTime now = DateTime.Now;
			int index = 0;

			string fileName;

			// go until free file name is found but max 100 iteration
			do
			{
				// The bare name is checked against the current directory. After 100 taken names
				// the loop stops and returns the last candidate, counter 99, whether it exists or
				// not.
				fileName = string.Format(FileNameFormat, now, index++);
			} while (File.Exists(fileName) && index < 100);

			return fileName;
		}

		/// <summary>
		/// Matches the names GetDateFileName produces, optionally with a numeric part before .txt.
		/// It does not match GetFileName output, which uses underscores.
		/// </summary>
		public static Regex RgxLogFileName = new Regex(@"^[0-9]{2}-[0-9]{2}-[0-9]{4}(\.txt|\.\d+\.txt)$");
		public static bool IsLogFileName(string fileName)
		{
			return RgxLogFileName.IsMatch(fileName);
		}

		public static string DateFileNameFormat = "{0:MM-dd-yyyy}.txt";
		public static string GetDateFileName()
		{
			DateTime now = DateTime.Now;

			return string.Format(DateFileNameFormat, now);
		}
		public static string DirectoryNameFormat = "{0:MMddyyyy}@{0:hhmmss}#{1}";

		#endregion

		private static bool m_directoryGenerated = false;
		private static string m_directoryName;

		public static string GetDirectoryName()
		{
			return GetDirectoryName(string.Empty);
		}

		public static string GetDirectoryName(string initialDirectory, bool force = false)
		{
			// Once a free name is cached, a later initialDirectory is ignored unless force is set.
			if (!m_directoryGenerated || force)
			{
				DateTime now = DateTime.Now;
				int index = 0;

				// go until free directory name is found but max 100 iteration
				do
				{
					m_directoryName = Path.Combine(initialDirectory, string.Format(DirectoryNameFormat, now, index++));
				} while (Directory.Exists(m_directoryName) && index < 100);

				// Marked as generated only if the final candidate is free, so after 100 taken
				// names the next call searches again.
				m_directoryGenerated = !Directory.Exists(m_directoryName);
			}

			return m_directoryName;
		}


		#region singleton

		private LogNamesRepository()
		{
		}

		public static LogNamesRepository Instance
		{
			get
			{
				return Nested.instance;
			}
		}
		/// <summary>
		/// The nested class's static constructor delays creating the instance until Instance is
		/// first read.
		/// </summary>
		private class Nested
		{
			static Nested()
			{
			}

			internal static readonly LogNamesRepository instance = new LogNamesRepository();
		}

		#endregion

		#region static encapsulate
		public static string Encapsulate(int value)
		{
			return Encapsulate(value, 2);
		}

		/// <summary>
		/// Only digits 2 and 3 pad, so (7, 3) gives "007" and (42, 3) gives "042"; any other digits
		/// value returns the number unpadded.
		/// </summary>
		public static string Encapsulate(int value, int digits)
		{
			string encapsulationString = string.Format("{0}", value);

			switch (digits)
			{
				case 2:
					if (value < 10)
					{
						encapsulationString = string.Format("0{0}", value);
					}
					break;
				case 3:
					if (value < 10)
					{
						encapsulationString = string.Format("00{0}", value);
					}
					else if (value < 100)
					{
						encapsulationString = string.Format("0{0}", value);
					}
					break;
			}

			return encapsulationString;
		}
		#endregion
		public static string GetTimeStamp()
		{
			return GetTimeStamp(false);
		}

		/// <param name="date">True if you want to add date time, </param>
		public static string GetTimeStamp(bool date)
		{
			// Hour runs 0 to 23, so 9:05:03 and 42 ms give "09:05:03.042"; with date set, day and
			// month follow as "-dd/MM".
			DateTime now = DateTime.Now;
			if (date)
			{
				return string.Format("{0}:{1}:{2}.{3}-{4}/{5}",
					Encapsulate(now.Hour),
					Encapsulate(now.Minute),
					Encapsulate(now.Second),
					Encapsulate(now.Millisecond, 3),
					Encapsulate(now.Day),
					Encapsulate(now.Month));
			}

			return string.Format("{0}:{1}:{2}.{3}", Encapsulate(now.Hour), Encapsulate(now.Minute), Encapsulate(now.Second), Encapsulate(now.Millisecond, 3));
		}
	}
}
