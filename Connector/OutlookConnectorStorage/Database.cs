/*
 * Keeps the local synchronization state of a mail connector in one SQLite file: folders, items,
 * item events, ignore lists, read receipts, provisions, settings, views, categories, meetings and
 * slow-sync plans. A caller constructs Database, which only builds the table definitions, then
 * calls Initialize to set the file path and create the connection, then Open. Open either creates
 * a new file and checks every table, or runs ConvertOrUpdateDatabase to move an existing file
 * through its version chain. After that, most methods build SQL text and run it through
 * ExecuteSingleQuery, ExecuteSingleLineQuery, ExecuteQuery or ExecuteNonQueryCommand, which share
 * one connection and one reentrant lock. The row mappers read columns by position, so they depend
 * on the column order declared in InitializeTables, and the batch methods wrap per-item calls in
 * one SQLiteTransaction.
 */
#region Using
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Data.SQLite;
using Zaltavex.GarviTra.Log;
using Zaltavex.OutlookConnectorDefs;
using Zaltavex.OutlookConnectorDefs.Enums;
using Zaltavex.OutlookConnectorDefs.Interfaces;
using Zaltavex.OutlookConnectorDefs.Interfaces.Core;
using Zaltavex.OutlookConnectorDefs.Objects;
using Zaltavex.OutlookConnectorObjects.Objects;
using Zaltavex.OutlookConnectorStorage.Storage;
using Zaltavex.GarviTra.Parsers;
using Item = Zaltavex.OutlookConnectorObjects.Objects.Item;
#endregion

namespace Zaltavex.OutlookConnectorStorage
{
	using Zaltavex.GarviTra.Other;

	/// <summary>
	/// Database
	/// </summary>
	public class Database
	{
		/// <summary>
		/// The single connection that every query uses. Initialize creates it without opening it,
		/// and Open opens it, so any query method called before Open fails inside the SQLite
		/// provider.
		/// </summary>
		protected SQLiteConnection m_connection;
		/// <summary>
		/// Set only by the two-argument Initialize; the one-argument overload leaves this and
		/// m_fileName untouched.
		/// </summary>
		protected string m_path;
		/// <summary>
		/// Path with any \\?\ prefix removed. Open uses it for the existence check, for file
		/// creation and for deleting a failed new file.
		/// </summary>
		protected string m_fullPath;
		protected string m_fileName;
		/// <summary>
		/// Shared by the query helpers and the batch methods. Monitor locks are reentrant, so a
		/// method that already holds it can call ExecuteQuery or ExecuteNonQueryCommand on the same
		/// thread without blocking itself.
		/// </summary>
		readonly object m_locker = new object();
		protected Zaltavex.GarviTra.Log.Logger.Helper m_log = new Zaltavex.GarviTra.Log.Logger.Helper("Database");
		/// <summary>
		/// Length threshold, in characters, at which ListConditionOr starts a new OR chunk. Each
		/// chunk becomes the WHERE clause of a separate statement.
		/// </summary>
		protected static int m_maxSQLCondLen = 1500;

		/// <summary>
		/// Optional collaborator. Open calls it only when an existing file is opened, passing the
		/// version that was read before conversion.
		/// </summary>
		private ILoader m_loader;

		protected object Locker { get { return m_locker; } }

		#region Constructor
		/// <summary>
		/// Builds the in-memory table definitions and touches neither the file nor the connection.
		/// The caller must then call Initialize and Open, in that order.
		/// </summary>
		public Database(ILoader loader = null)
		{
			m_loader = loader;
			// Must run in the constructor because CheckTables and ConvertOrUpdateDatabase use the
			// m_*Table fields filled here.
			InitializeTables();
		}

		/// <summary>
		/// Send only debug info into log
		/// </summary>
		/// <param name="message"></param>
		[System.Diagnostics.Conditional("DEBUG")]
		protected void DoDebugLog(string message)
		{
			if (m_log != null)
			{
			}
		}

		/// <summary>
		/// Write given log at given level
		/// </summary>
		/// <param name="level"></param>
		/// <param name="message"></param>
		protected void DoLog(LogLevel level, string message)
		{
			// The helper field is initialized in its declaration, so the null check only matters
			// if a derived class clears it.
			if (m_log != null)
			{
				m_log.WriteLog(level, message);
			}
		}
		#endregion

		#region Private methods

		/// <summary>
		///  Create new database file
		/// </summary>
		private void CreateDatabase(string fullPath)
		{
			DoLog(LogLevel.NormalPriority, string.Format("Creating database: {0}", fullPath));
			// Creates an empty database file at the path. Tables are added afterwards by
			// CheckTables, once the connection is open.
			SQLiteConnection.CreateFile(fullPath);
		} // private void CreateDatabase ()

		/// <summary>
		/// Returns connection string for given file
		/// </summary>
		/// <returns></returns>
		private string GetConnectionString(string fullName)
		{
			DoLog(LogLevel.NormalPriority, string.Format("Getting connection string: {0}", fullName));
			// UseUTF8Encoding makes the provider store text as UTF-8. The path is inserted as is,
			// so it must not contain characters that break the connection-string syntax.
			return string.Format("Data Source={0}; UseUTF8Encoding=True", fullName);
		} // private string GetConnectionString ()

		/// <summary>
		/// Removes \\?\ prefix from path
		/// </summary>
		/// <param name="path"></param>
		/// <returns></returns>
		private string SanitizePath(string path)
		{
			string result = path;
			// Strips the Win32 long-path prefix, which the provider does not accept. For example
			// "\\?\C:\data\store.db" becomes "C:\data\store.db", while a plain path is returned
			// unchanged.
			if (!string.IsNullOrEmpty(path) && path.StartsWith(@"\\?\"))
				result = path.Remove(0, 4);
			DoLog(LogLevel.NormalPriority, string.Format("Going to open database at: {0}", result));
			return result;
		} // private string SanitizePath ( path )

		#endregion

		/// <summary>
		///  Execute SQL query which returns single value
		/// </summary>
		/// <param name="query"></param>
		/// <returns>value in first row and cell</returns>
		public object ExecuteSingleQuery(string query)
		{
			// Holds the shared lock for the whole command and reader lifetime, so no other thread
			// can interleave statements on the connection.
			lock (Locker)
			{
				object result = null;
				using (SQLiteCommand cmd = m_connection.CreateCommand())
				{
					cmd.CommandText = query;
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						// Returns null when the query yields no row and DBNull.Value when the
						// first cell is SQL NULL. Callers that cast the result to long therefore
						// throw on a missing row, which their try blocks turn into a default
						// answer.
						if (reader != null && reader.Read())
						{
							result = reader.GetValue(0);
						}
					}
				}
				return result;
			}
		} // public object ExecuteSingleQuery ( query )


		/// <summary>
		///  Execute SQL query which returns single line (one row)
		/// </summary>
		/// <returns>first line in result</returns>
		public object[] ExecuteSingleLineQuery(string query)
		{
			lock (Locker)
			{
				// Delegates with a buffer of 100 slots, which is wider than any table here. Unused
				// slots stay null.
				return ExecuteSingleLineQuery(query, 100);
			}
		} // public object[] ExecuteSingleLineQuery ( query )


		/// <summary>
		///  Execute SQL query which returns single line (one row)
		/// </summary>
		/// <returns>first line in result</returns>
		public object[] ExecuteSingleLineQuery(string query, int lineSize)
		{
			lock (Locker)
			{
				// The array always comes back non-null. When no row matches, every slot is null,
				// and SetProvisionFromRow relies on that to return null.
				object[] result = new object[lineSize];
				using (SQLiteCommand cmd = m_connection.CreateCommand())
				{
					cmd.CommandText = query;
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (reader != null && reader.Read())
						{
							// GetValues copies as many fields as fit. With lineSize smaller than
							// the column count, the extra columns are dropped.
							reader.GetValues(result);
						}
					}
				}
				return result;
			}
		} //public object [] ExecuteSingleLineQuery ( query, lineSize )


		/// <summary>
		///  Execute SQL query
		/// </summary>
		/// <param name="query"></param>
		/// <returns>item set</returns>
		public IEnumerable ExecuteQuery(string query, int values)
		{
			// This is an iterator, so nothing runs, not even the logging or the lock, until the
			// caller starts enumerating. The lock is then held across every yield until the
			// foreach ends or breaks, which disposes the enumerator.
			lock (Locker)
			{
				// Statements whose text contains the exact uppercase word PASSWORD are kept out of
				// the log. A lowercase occurrence is still logged.
				if (!string.IsNullOrEmpty(query) && !query.Contains(@"PASSWORD"))
				{
					Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"Executing query: {0}, {1}", query, values));
				}
				// One buffer is reused for every row, so each yield overwrites the values of the
				// previous one. A caller that keeps rows past the current iteration must copy
				// them, as the Get methods do by mapping each row into a new object.
				object[] queryResult = new object[values];
				using (SQLiteCommand cmd = m_connection.CreateCommand())
				{
					cmd.CommandText = query;
					using (SQLiteDataReader reader = cmd.ExecuteReader())
					{
						if (reader != null)
						{
							while (reader.Read())
							{
								// The values argument sets the buffer width. LoadSettingsRows
								// passes 2 and IsItemChanged passes 2, so only the first two
								// columns are filled there.
								reader.GetValues(queryResult);
								yield return queryResult;
							}
						}
					}
				}
			}
		} // public IEnumerable ExecuteQuery ( query, values )


		/// <summary>
		///  Execute SQL command which does not return value
		/// </summary>
		/// <param name="command"></param>
		/// <returns>count of affected rows</returns>
		public int ExecuteNonQueryCommand(string command)
		{
			// Uses the same lock as the readers. The batch methods that already hold it re-enter
			// here without blocking.
			lock (Locker)
			{
				if (!string.IsNullOrEmpty(command) && !command.Contains(@"PASSWORD"))
				{
					Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"Execute non query command: {0}", command));
				}
				int result;
				using (SQLiteCommand cmd = m_connection.CreateCommand())
				{
					cmd.CommandText = command;
					// Returns the provider's affected-row count. Exceptions from bad SQL are not
					// caught here; most callers wrap this call and turn a failure into a false
					// result.
					result = cmd.ExecuteNonQuery();
				}
				return result;
			}
		} // public int ExecuteNonQueryCommand ( command )


		/// <summary>
		///  Check table existence by name of the table
		/// </summary>
		/// <param name="name"></param>
		/// <returns>true if table was found</returns>
		public bool TableExists(string name)
		{
			// Does not take the lock. The query counts sqlite_master entries by name, and because
			// that catalog lists indexes as well as tables, CheckIndex also uses this method to
			// test whether an index exists.
			bool result = false;
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				// The name is compared exactly as given, so the caller must pass the table or
				// index name in its stored spelling.
				cmd.CommandText = string.Format (string.Format(@"SELECT COUNT(NAME) " +
					@" FROM sqlite_master " +
					@" WHERE NAME = '{0}'", name));

				using (SQLiteDataReader reader = cmd.ExecuteReader())
				{
					if (reader != null)
					{
						if (reader.Read())
						{
							// COUNT always returns one row. A value of 0 means no object with that
							// name exists.
							if (reader.GetInt32(0) > 0)
							{
								result = true;
							}
						}

						reader.Close();
						reader.Dispose();
					}
				}
			}
			return result;
		} // public bool TableExists ( name )


		/// <summary>
		///  Check column existence
		/// </summary>
		/// <param name="table"></param>
		/// <param name="column"></param>
		/// <returns></returns>
		public bool ColumnExists(string table, string column)
		{
			bool result = false;
			string command = string.Format("PRAGMA table_info({0}) ", table);
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				string nameData = row[1] as string;
				// Plain string equality, so the match is case-sensitive even though SQLite itself
				// treats column names case-insensitively.
				if (nameData == column)
				{
					result = true;
					break;
				} // if (nameData == column)
			} // foreach ( row in ExecuteQuery ( command, 100 ) )
			return result;
		} // public bool ColumnExists ( table, column )


		/// <summary>
		///  Prepare connection to the database file at given path
		/// </summary>
		public void Initialize(String path)
		{
			DoLog(LogLevel.NormalPriority, string.Format ("Initializing: {0}", path));
			// Sanitizes again even when the two-argument overload has already done so. A second
			// pass finds no prefix and leaves the path as it is.
			m_fullPath = SanitizePath(path);
			DoLog(LogLevel.NormalPriority, string.Format ("Database location: {0}", m_fullPath));
			// Only builds the connection object. Open decides whether the file must be created and
			// opens the connection afterwards.
			m_connection = new SQLiteConnection(GetConnectionString(m_fullPath)); 
		} // public void Initialize ( path )

		/// <summary>
		/// Prepare connection to the database file in given directory
		/// </summary>
		public void Initialize(string path, string fileName) {
			// Joins directory and file name with a single backslash, e.g. "C:\data" and "store.db"
			// give "C:\data\store.db". A trailing backslash on the directory would produce a
			// doubled separator.
			string format = @"{0}\{1}";
			// The assignment expressions store the sanitized directory and the file name in their
			// fields while the full path is built.
			m_fullPath = string.Format(format, m_path = SanitizePath(path), m_fileName = fileName);
			Initialize(m_fullPath);
		}

		/// <summary>
		/// Open connection
		/// </summary>
		private void OpenConnection()
		{
			if (m_connection != null)
			{
				// Skips Open when the connection is already open, because the provider rejects
				// opening an open connection.
				if (m_connection.State != System.Data.ConnectionState.Open)
				{
					DoLog(LogLevel.NormalPriority, string.Format("Openning connection"));
					m_connection.Open();
				}
			}
		} // private void OpenConnection ()


		/// <summary>
		/// Close connection
		/// </summary>
		private void CloseConnection()
		{
			if (m_connection != null)
			{
				m_connection.Close();
			}
		} // private void CloseConnection ()

		/// <summary>
		/// Open database, if no base was found in path, then create a new one
		/// </summary>
		public bool Open()
		{
			// Returns true only when the database is usable. A new file counts as usable when
			// every table check passes and version "2" is stored; an existing file counts as
			// usable when conversion succeeds.
			bool result = false;
			DoLog(LogLevel.NormalPriority, string.Format("Opening database"));
			if (!File.Exists(m_fullPath))
			{
				DoLog(LogLevel.NormalPriority, string.Format("Creating database {0}", m_fullPath));
				// Creates the empty file first, because the tables can only be checked over an
				// open connection.
				CreateDatabase(m_fullPath);
				OpenConnection();
				// A new file is stamped with version "2", so the next Open runs the conversion
				// chain from case "2" up to "5".
				if (!CheckTables() || !SaveVersionJournalDbVersion("2"))
				{
					CloseConnection();
					// A half-built new file is removed so that the next Open starts over through
					// the creation branch instead of migrating a broken schema.
					File.Delete(m_fullPath);
				}
				else
				{
					result = true;
				}
			}
			else
			{
				OpenConnection();
				// The version is read before conversion, so the loader receives the pre-upgrade
				// value, or null when there is no version journal.
				string version = GetVersionJournalDbVersion();
				if (!(result = ConvertOrUpdateDatabase()))
				{
					// On failed conversion the connection is closed, but the loader below is still
					// notified, with this instance passed along.
					CloseConnection();
				}
				m_loader?.DialogClearMsgService(version, this);
			}
			return result;
		} // public bool Open ()

		/// <summary>
		/// Close database
		/// </summary>
		public void Close()
		{
			// Unlike CloseConnection, this skips Close when the connection is already closed.
			if (m_connection != null && m_connection.State != System.Data.ConnectionState.Closed)
			{
				DoLog(LogLevel.NormalPriority, string.Format("Closing connection"));
				m_connection.Close();
			}
		} // public void Close ()

		#region Construct Conditions

		/// <summary>
		/// Convert a list of strings that are conditions to single list of strings connected
		/// by OR logical element, note that maximal size of strings is limited
		/// </summary>
		private List<string> ListConditionOr(List<string> elements)
		{
			// Applies the class-wide limit of 1500 characters per chunk.
			return ListConditionOr(elements, m_maxSQLCondLen);
		} // private List<string> ListConditionOr ( elements )


		/// <summary>
		/// List conditions on item ids
		/// </summary>
		private List<string> ListConditionItemId(List<long> list)
		{
			List<string> elements = new List<string>();
			foreach (long item in list)
			{
				// Each itemid test is wrapped in spaces so that the "or" separators added by
				// ListConditionOr need no spacing of their own.
				elements.Add(string.Format(" (itemid={0}) ", item));
			} // foreach (item in list)
			return this.ListConditionOr(elements);
		} // private List<string> ListConditionItemId ( list )


		/// <summary>
		/// List conditions on entry ids
		/// </summary>
		private List<string> ListConditionEntryId(List<Item> list)
		{
			List<string> elements = new List<string>();
			foreach (Item item in list)
			{
				// Entry ids are quoted as text. The string is embedded as is, so an id containing
				// a single quote breaks the statement.
				elements.Add(string.Format(" (entryid='{0}') ", item.EntryID));
			} // foreach (Item item in list)
			return this.ListConditionOr(elements);
		} // private List<string> ListConditionEntryId ( list )

		/// <summary>
		/// List conditions on entry ids
		/// </summary>
		private List<string> ListConditionEntryId(List<string> list)
		{
			List<string> elements = new List<string>();
			foreach (string item in list)
			{
				elements.Add(string.Format(" (entryid='{0}') ", item));
			} // foreach (item in list)
			return this.ListConditionOr(elements);
		} // private List<string> ListConditionEntryId ( list )

		/// <summary>
		/// List conditions on uid intervals
		/// </summary>
		private List<string> ListConditionUidInterval(List<Tuple<long, long>> interval)
		{
			List<string> elements = new List<string>();
			foreach (Tuple<long, long> item in interval)
			{
				// A one-element interval becomes an equality test. For example (5,5) gives "
				// (uid=5) " and (5,9) gives " ((uid>=5) AND (uid<=9)) ".
				if (item.Item1 == item.Item2)
				{
					elements.Add(string.Format(" (uid={0}) ", item.Item1));
				}
				else
				{
					elements.Add(string.Format(" ((uid>={0}) AND (uid<={1})) ", item.Item1, item.Item2));
				}
			} // foreach ( Tuple <long, long> item in interval )
			return this.ListConditionOr(elements);
		} // private List <string> ListConditionUidInterval ( interval )

		/// <summary>
		/// List conditions on uids
		/// </summary>
		private List<string> ListConditionUid(List<long> uidlist)
		{
			List<string> elements = new List<string>();
			foreach (long item in uidlist)
			{
				elements.Add(string.Format(" (uid={0}) ", item));
			} // foreach ( item in list )
			return this.ListConditionOr(elements);
		} // private List <string> ListConditionUid( uidlist )

		/// <summary>
		/// List conditions on gwids
		/// </summary>
		private List<string> ListConditionGWId(List<string> gwidlist)
		{
			List<string> elements = new List<string>();
			foreach (string item in gwidlist)
			{
				elements.Add(string.Format(" (gwid='{0}') ", item));
			} // foreach ( item in list )
			return this.ListConditionOr(elements);
		} // private List <string> ListConditionGWId ( gwidlist )
		#endregion

		/// <summary>
		///  Set given item from row
		/// </summary>
		private void SetItemFromRow(Item item, object[] row)
		{
			try
			{
				// Reads items rows by position in the column order declared in InitializeTables: 0
				// itemid, 1 folderentryid, 2 uid, 3 gwid, 4 entryid, 5 modseq, 6
				// lastmodificationtime, 7 size, 8 downloaded, 9 flags, 11 contenthash, 14
				// specialattributes, 15 contentsize, 18 permissions, 19 tags_hash, 20
				// user_is_creator, 21 submittime. Adding or reordering columns shifts these
				// indexes.
				item.DBID = (long)row[0];
				item.Uid = (long)row[2];
				item.IWId = (string)row[3];
				item.EntryID = (string)row[4];
				item.ModSeq = (long)row[5];
				// Times are stored as DateTime tick counts, so the stored integer rebuilds the
				// exact DateTime.
				item.LastModificationTime = new DateTime((long)row[6]);
				item.ExpectedSize = (long)row[7];
				// Any positive value counts as fully downloaded; 0 or a negative value counts as
				// not downloaded.
				item.FullyDownloaded = (((long)row[8]) <= 0 ? 0 : 1) != 0;
				item.FlagsNum = (long)row[9];
				item.ContentHash = (string)row[11];
				item.SpecialAttributes = row[14] as string;
				item.ContentSize = (long)row[15];
				item.Permissions = (long)row[18];
				item.DBTagsHash = row[19] as string;
				// A NULL tags_hash becomes an empty string, so comparisons with the computed hash
				// never see null.
				if (item.DBTagsHash == null) item.DBTagsHash = "";
				// user_is_creator was added by a later schema version, so rows that predate it
				// hold NULL, which maps to false.
				item.UserIsCreator = !(row[20] is DBNull) && (long)row[20] != 0;
				// A NULL submittime falls back to the current clock at read time, so the same row
				// can produce different CreateTime values on different reads.
				item.CreateTime = row[21] is DBNull ? DateTime.Now : new DateTime((long)row[21]);
				// Runs a nested query while the caller's reader is still open. This works because
				// the lock is reentrant and the provider allows a second command on the same
				// connection.
				item.ParentFolder = row[1] is DBNull ? null : GetFolder((string)row[1]);
			}
			catch (InvalidCastException e)
			{
				StringBuilder allrows = new StringBuilder();
				// Dumps columns 0 through 20 to the log before rethrowing, so the failing value is
				// visible. The exception still reaches the caller.
				for (int i = 0; i <= 20; i++)
				{
					allrows.Append(string.Format("'{0}' ",row[i]));
				}
				Logger.Instance.WriteLog(LogLevel.Error, string.Format("Rows: {0}",allrows.ToString()) );
				Logger.Instance.WriteLog(LogLevel.Error, string.Format("SetItemFromRow invalid cast exception: {0}", e.Message));
				throw;
			}
		}

		/// <summary>
		///  Return list of items for given condition 
		/// </summary>
		private List<Item> GetItems(Folder folder, string condition)
		{
			// The condition is wrapped in parentheses so that an OR chunk from ListConditionOr
			// cannot escape the folder restriction.
			string command = string.Format("select * from items where (folderentryid='{0}') and ({1})", folder.OutlookId, condition);
			List<Item> rList = new List<Item>();
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				Item item = new Item(folder);
				SetItemFromRow(item, row);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(1) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
				rList.Add(item);
			} // foreach ( item in list )
			return rList;
		}

		/// <summary>
		///  Check column existence and if there is no such column add it
		/// </summary>
		private bool CheckColumn(string table, string column, string type)
		{
			bool result = true;
			// Adds the column only when it is missing, so repeated calls are harmless.
			if (!ColumnExists(table, column))
			{
				try
				{
					ExecuteNonQueryCommand(string.Format("ALTER TABLE {0} ADD {1} {2};", table, column, type));
				}
				finally
				{
					// The finally re-checks the schema, but if ALTER threw, the exception still
					// propagates after this line and the assigned value is never returned.
					result = ColumnExists(table, column);
				}
			}
			return result;
		} // private bool CheckColumn ( table, column )

		/// <summary>
		/// Convert a list of strings that are conditions to single list of strings connected
		/// by OR logical element
		/// </summary>
		private static List<string> ListConditionOr(List<string> elements, int max)
		{
			// Joins condition fragments with "or" and cuts the result into chunks. A chunk is
			// closed as soon as its length goes past max, so it can exceed max by one fragment.
			List<string> target = new List<string>();
			StringBuilder temp = new StringBuilder();

			foreach (string element in elements)
			{
				if (temp.Length > 0)
				{
					temp.Append(@"or");
				} // if ( temp.Length > 0 )
				temp.Append(element);

				// Worked example with max 1500 and 13-character fragments like " (uid=12345) ":
				// after n fragments the length is 13+15(n-1), which first passes 1500 at n=101
				// (1513 characters), so each chunk holds 101 such tests.
				if (temp.Length > max)
				{
					target.Add(temp.ToString());
					temp.Length = 0;
				}
			} // foreach ( element in elements )

			// Flushes the last partial chunk. An empty input yields an empty list, and callers
			// then run no statement at all.
			if (temp.Length > 0)
			{
				target.Add(temp.ToString());
			}

			return target;
		}


		/// <summary>
		///  Check index existence and if there is no such index add it on given columns
		/// </summary>
		/// <param name="table"></param>
		/// <param name="columns"></param>
		/// <returns></returns>
		public bool CheckIndex(string table, string columns)
		{
			// The index name is derived from the table and the column list, e.g. table "items"
			// with columns "folderentryid,uid" gives "items_index_folderentryid_uid".
			string index = string.Format("{0}_index_{1}", table, columns);
			index = index.Replace(',', '_');
			bool result = true;
			if (!TableExists(index))
			{
				try
				{
					// The format arguments are out of order on purpose to match the placeholders,
					// producing "CREATE index items_index_folderentryid_uid on items
					// (folderentryid,uid)".
					ExecuteNonQueryCommand(string.Format("CREATE index {0} on {2} ({1})", index, columns, table));
				}
				finally
				{
					// As in CheckColumn, a failing CREATE still throws after this re-check.
					result = TableExists(index);
				}
			}
			return result;
		}// public bool CheckIndex ( table, columns )

		#region Get methods

		/// <summary>
		///  Get item from given folder
		/// </summary>
		public Item GetItem(Folder folder, long uid)
		{
			Item ret = null;
			// Uses folder and uid together, which matches the folderentryid,uid index declared in
			// InitializeTables.
			string command = string.Format("select * from items where (folderentryid='{0}') and (uid={1})", folder.OutlookId, uid);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				ret = new Item(folder);
				SetItemFromRow(ret, result);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(2) Constructing item: {0} in {1} ({2})", ret.EntryID, folder.OutlookId, folder.Name));
				// Only the first matching row is used. Breaking out disposes the enumerator, which
				// closes the reader and releases the lock.
				break;
			} // foreach ( item in list )
			return ret;
		} // public Item GetItem ( folder, uid )


		/// <summary>
		///  Get item for given entryId
		/// </summary>
		public Item GetItem(string entryId)
		{
			Item ret = null;
			string command = string.Format("select * from items where entryid='{0}'", entryId);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				// The item gets no folder at construction; SetItemFromRow then resolves
				// ParentFolder from the stored folderentryid, or leaves it null when that column
				// is NULL.
				ret = new Item(null);
				SetItemFromRow(ret, result);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(6) Constructing item: {0}", ret.EntryID));
				break;
			} // foreach ( item in list )
			return ret;
		} // public Item GetItem(string entryId)

		/// <summary>
		///  Get item for given gwid
		/// </summary>
		public Item GetItemByGWId(string gwid)
		{
			Item ret = null;
			string command = string.Format("select * from items where (gwid='{0}')", gwid);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				// Same lookup as the entry-id overload but keyed on the gwid column, and without
				// logging.
				ret = new Item(null);
				SetItemFromRow(ret, result);
				break;
			} // foreach ( item in list )
			return ret;
		} // public Item GetItemByGWId(string gwid)
		#endregion

		#region Add, Update, Delete methods

		/// <summary>
		///  Add items and their permissions ... return true if operation succeeds
		/// </summary>
		public bool AddItemAndSetPermissions(List<Item> items)
		{
			lock (Locker)
			{
				bool result = true;
				// One transaction covers every insert and permission update, which avoids a commit
				// per statement. It is committed even when some items failed, because the per-item
				// methods swallow their errors and only report them through the returned flag.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Item item in items)
					{
						// AddItem inserts with permissions at its default, so SetPermissions must
						// run after it to write the item's real value.
						result &= AddItem(item);
						result &= SetPermissions(item);
					}
					m_dbConnTransaction.Commit();
				} // using
				return result;
			}
		} // public bool AddItemAndSetPermissions ( list )

		/// <summary>
		///  Add item specified by folder and item
		/// </summary>
		public bool AddItem(Folder folder, Item item)
		{
			bool result = false;
			int downloaded = Convert.ToInt32(item.FullyDownloaded);
			long flags = item.FlagsNum;

			// Items in the Sent folder are stored with bit 16 set in their flags, whatever the
			// flags of the item.
			if (folder.DefaultFolderType==DefaultFolderType.Sent)
			{
				flags |= 16; //set seen flag
			}
			// An item whose download order is Body is recorded as downloaded even when
			// FullyDownloaded is false.
			if (downloaded == 0)
			{
				if (item.DownloadOrder == ItemPart.Body)
					downloaded = 1;
			}

			try
			{
				// New rows get localcommit 0 and remotecommit 1. GetNotLocalCommitedItems returns
				// them until LocalCommitItems sets localcommit to 1. unread is the inverse of
				// IsSeen, and submittime is InternalDate in ticks.
				string command = string.Format("insert into items (folderentryid,uid,entryid,gwid,modseq,lastmodificationtime,size,downloaded,flags,instancekey,contenthash,localcommit,remotecommit,specialattributes,contentsize,unread,tags_hash,user_is_creator,submittime) values ('{0}',{1},'{2}','{3}',{4},{5},{6},{7},{8},'{9}','{10}',{11},{12},'{13}',{14},{15},'{16}',{17},{18})",
				folder.OutlookId,
				item.Uid,
				item.EntryID,
				item.IWId,
				item.ModSeq,
				item.LastModificationTime.Ticks,
				item.ExpectedSize,
				downloaded,
				flags,
				@"",
				item.ContentHash,
				0,
				1,
				item.SpecialAttributes,
				item.ContentSize,
				(item.IsSeen) ? 0 : 1,
				item.CreatedTagsHash,
				item.UserIsCreator ? 1 : 0,
				item.InternalDate.Ticks 
				);
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool AddItem ( folder, item )


		/// <summary>
		///  Set permission field into db for given list of items
		/// </summary>
		public bool SetPermissions(List<Item> items)
		{
			lock (Locker)
			{
				bool result = true;
				// Same pattern as AddItemAndSetPermissions: one transaction, committed whatever
				// the per-item results were.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Item item in items)
					{
						result &= SetPermissions(item);
					}
					m_dbConnTransaction.Commit();
				} // using
				return result;
			}
		} // public bool SetPermissions( list )

		/// <summary>
		///  Set permission field into db for given item
		/// </summary>
		public bool SetPermissions(Item item)
		{
			bool result = false;
			// Needs item.ParentFolder; a null parent throws before the try block and reaches the
			// caller.
			string command = string.Format("update items set permissions={0} where (folderentryid='{1}') and (entryid='{2}')",
				item.Permissions,
				item.ParentFolder.OutlookId,
				item.EntryID
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool SetPermissions(item)

		/// <summary>
		///  Add item to items list ... return true if operation succeeds
		/// </summary>
		public bool AddItem(Item item)
		{
			// Routes through the folder overload using the item's own parent, so ParentFolder must
			// be set.
			return this.AddItem(item.ParentFolder, item);
		} // public bool AddItem ( item )


		/// <summary>
		///  Update given item into db
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="item"></param>
		/// <param name="origEntryId"></param>
		/// <returns></returns>
		public bool UpdateItem(Folder folder, Item item, string origEntryId)
		{
			// Unlike AddItem, the downloaded flag is taken only from the download order;
			// FullyDownloaded is ignored here.
			int downloaded = (item.DownloadOrder == ItemPart.Body) ? 1 : 0;
			bool result = false;
			string command;
			// When no original id is given, or it equals the current one, the row is found by the
			// current entry id. Otherwise it is found by the old id and its entryid column is
			// rewritten to item.EntryID.
			if (string.IsNullOrEmpty(origEntryId) || (origEntryId == item.EntryID))
			{
				command = string.Format("update items set modseq={0},lastmodificationtime={1},entryid='{2}',downloaded={3}, flags={4}, contenthash='{8}',uid={9}, specialattributes='{10}', contentsize={11}, tags_hash='{12}', user_is_creator={13} where (folderentryid='{5}') and (entryid='{7}')",
					item.ModSeq,
					item.LastModificationTime.Ticks,
					item.EntryID,
					downloaded,
					item.FlagsNum,
					folder.OutlookId,
					item.Uid,
					item.EntryID,
					item.ContentHash,
					item.Uid,
					item.SpecialAttributes,
					item.ContentSize,
					item.CreatedTagsHash,
					item.UserIsCreator?1:0
					);
			}
			else
			{
				// Same SET list as the first branch; only the WHERE value differs, so a renamed
				// entry id can still be located by its previous value.
				command = string.Format("update items set modseq={0},lastmodificationtime={1},entryid='{2}',downloaded={3}, flags={4}, contenthash='{8}',uid={9}, specialattributes='{10}', contentsize={11}, tags_hash='{12}', user_is_creator={13} where (folderentryid='{5}') and (entryid='{7}')",
					item.ModSeq,
					item.LastModificationTime.Ticks,
					item.EntryID,
					downloaded,
					item.FlagsNum,
					folder.OutlookId,
					item.Uid,
					origEntryId,
					item.ContentHash,
					item.Uid,
					item.SpecialAttributes,
					item.ContentSize,
					item.CreatedTagsHash,
					item.UserIsCreator?1:0
					);
			}
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool UpdateItem ( folder, item, origEntryId )

		/// <summary>
		///  Update given item into db
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool UpdateItem(Folder folder, Item item)
		{
			return UpdateItem(folder, item, null);
		} // public bool UpdateItem ( folder, item )

		/// <summary>
		///  Update uid of given item in db
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="item"></param>
		/// <param name="uid"></param>
		/// <returns></returns>
		public bool UpdateItemUid(Folder folder, Item item, long uid)
		{
			bool result = false;
			// Both folder and entry id must match, so an item stored under another folder is not
			// touched.
			string command = string.Format("update items set uid={0} where (folderentryid='{1}') and (entryid='{2}')",
				uid,
				folder.OutlookId,
				item.EntryID
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool UpdateItemUid ( folder, item, uid )

		/// <summary>
		///  Update gwid of given item in db
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="item"></param>
		/// <param name="gwid"></param>
		/// <returns></returns>
		public bool UpdateItemIWId(Folder folder, Item item, string gwid)
		{
			bool result = false;
			string command = string.Format("update items set gwid='{0}' where (folderentryid='{1}') and (entryid='{2}')",
				gwid,
				folder.OutlookId,
				item.EntryID
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool UpdateItemIWId ( folder, item, gwid )


		/// <summary>
		///  Update last modification time of given item in db
		/// </summary>
		/// <param name="item"></param>
		/// <param name="lastMod"></param>
		/// <returns></returns>
		public bool UpdateItemLastModificationTime(Item item, DateTime lastMod)
		{
			bool result = false;
			// Takes the folder from item.ParentFolder rather than from a parameter.
			string command = string.Format("update items set lastmodificationtime={0} where (folderentryid='{1}') and (entryid='{2}')",
				lastMod.Ticks,
				item.ParentFolder.OutlookId,
				item.EntryID
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool UpdateItemLastModificationTime ( item, lastMod )


		/// <summary>
		///  Update given item into db
		/// </summary>
		public bool UpdateItem(Item item, string origEntryId)
		{
			// Both remaining UpdateItem overloads resolve the folder from the item itself.
			return this.UpdateItem(item.ParentFolder, item, origEntryId);
		} // public bool UpdateItem ( item, origEntryId )


		/// <summary>
		///  Update given item into db
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool UpdateItem(Item item)
		{
			return this.UpdateItem(item.ParentFolder, item, null);
		} // public bool UpdateItem ( item )

		/// <summary>
		///  Update item flags in list of items
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public bool UpdateItemFlags(Folder folder, List<Item> items)
		{
			bool result = true;
			lock (Locker)
			{
				// Every flag update of the batch shares one transaction under the lock.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Item item in items)
					{
						result &= UpdateItemFlags(folder, item);
					} // foreach
					m_dbConnTransaction.Commit();
				} //using
			}
			return result;
		} // public bool UpdateItemFlags ( folder, items )


		/// <summary>
		///  Update flags of given item
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool UpdateItemFlags(Folder folder, Item item)
		{
			bool result = true;
			// Flags, modification time and tags hash are written together, since the hash is later
			// compared by IsItemChanged against both flags and tags.
			string command = string.Format("update items set flags={0}, lastmodificationtime={3}, tags_hash='{4}' where (folderentryid='{1}') and (entryid='{2}')",
				item.FlagsNum,
				folder.OutlookId,
				item.EntryID,
				item.LastModificationTime.Ticks,
				item.CreatedTagsHash
				);
			try
			{
				ExecuteNonQueryCommand(command);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool UpdateItemFlags ( folder, item )

		public bool UpdateItemAfterMove(List<Item> items)
		{
			bool result = true;
			lock (Locker)
			{
				// Batch version of the move update, in one transaction and committed regardless of
				// individual failures.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Item item in items)
					{
						result &= UpdateItemAfterMove(item);
					} // foreach
					m_dbConnTransaction.Commit();
				} //using
			}
			return result;
		}
		/// <summary>
		///  Update folder and uid of given item after move
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool UpdateItemAfterMove(Item item)
		{
			bool result = true;
			// Matches on entry id only, across all folders, and moves every matching row to the
			// item's current parent and uid.
			string command = string.Format("update items set folderentryid='{0}',uid={1} where (entryid='{3}')",
				item.ParentFolder.OutlookId,
				item.Uid,
				@"",
				item.EntryID
				);
			try
			{
				ExecuteNonQueryCommand(command);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool UpdateItemAfterMove ( item )


		/// <summary>
		///  Delete list of items
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="items"></param>
		/// <returns></returns>
		public bool DeleteItems(Folder folder, List<Item> items)
		{
			lock (Locker)
			{
				bool result = true;
				// Builds the entry-id OR chunks before opening the transaction; each chunk becomes
				// one delete statement.
				List<string> conditionList = ListConditionEntryId(items);
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (string cond in conditionList)
					{
						// The folder restriction is ANDed with the chunk, so only rows of this
						// folder are removed.
						string command = string.Format("delete from items  where (folderentryid='{0}') and ({1})", folder.OutlookId, cond);
						try
						{
							ExecuteNonQueryCommand(command);
						}
						catch (Exception e)
						{
							DoLog(LogLevel.Error, e.Message);
							result = false;
						}
					} //foreach (cond)
					m_dbConnTransaction.Commit();
				} // using
				return result;
			}
		} // public bool DeleteItems ( folder, items )

		/// <summary>
		///  Delete list of items
		/// </summary>
		/// <param name="deleteList"></param>
		/// <returns></returns>
		public bool DeleteItems(List<long> deleteList)
		{
			lock (Locker)
			{
				bool result = true;
				// An empty list returns true without opening a transaction.
				if (deleteList.Count > 0)
				{
					List<string> conditionList = ListConditionItemId(deleteList);
					using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
					{
						foreach (string cond in conditionList)
						{
							// Matches by the integer primary key, e.g. ids collected by
							// GetNotLocalCommitedItems for rows whose folder no longer exists.
							string command = string.Format("delete from items where {0}", cond);
							try
							{
								ExecuteNonQueryCommand(command);
							}
							catch (Exception e)
							{
								DoLog(LogLevel.Error, e.Message);
								result = false;
							}
						} //foreach (cond)
						m_dbConnTransaction.Commit();
					} // using
				}
				return result;
			}
		} // public bool DeleteItems ( deleteList )


		/// <summary>
		///  Set local commit flag for items
		/// </summary>
		/// <param name="commitList"></param>
		/// <returns></returns>
		public bool LocalCommitItems(List<long> commitList)
		{
			lock (Locker)
			{
				bool result = true;
				if (commitList.Count > 0)
				{
					List<string> conditionList = ListConditionItemId(commitList);
					using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
					{
						foreach (string cond in conditionList)
						{
							// Marks rows as committed locally, which removes them from the
							// GetNotLocalCommitedItems result.
							string command = string.Format("update items set localcommit=1 where {0}", cond);
							try
							{
								ExecuteNonQueryCommand(command);
							}
							catch (Exception e)
							{
								DoLog(LogLevel.Error, e.Message);
								result = false;
							}
						} //foreach (cond)
						m_dbConnTransaction.Commit();
					} // using
				}
				return result;
			}
		} // public bool LocalCommitItems ( commitList )

		/// <summary>
		///  Delete item from db
		/// </summary>
		/// <param name="items"></param>
		/// <returns></returns>
		public bool DeleteItem(List<Item> items)
		{
			bool result = true;
			lock (Locker)
			{
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Item item in items)
					{
						result &= DeleteItem(item);
					} // foreach
					m_dbConnTransaction.Commit();
				} //using
			}
			return result;
		} // public bool DeleteItem ( items )

		/// <summary>
		///  Delete item from db
		/// </summary>
		/// <param name="item"></param>
		/// <returns></returns>
		public bool DeleteItem(Item item)
		{
			bool result = false;
			// Deletes by entry id across every folder.
			string command = string.Format("delete from items where entryid='{0}'", item.EntryID);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool DeleteItem ( item )

		#endregion

		#region Folders methods

        public string GetInboxId () {
            // The inbox is found by a full_path equal to exactly 'INBOX'; the first row wins and
            // null is returned when there is none.
            string command = @"SELECT outlook_id FROM folders WHERE full_path='INBOX'";
            foreach ( object [] row in ExecuteQuery ( command, 100 ) ) {
                return row[0] as string;
            } // foreach
            return null;
        } // public string GetInboxId ()


		/// <summary>
		///  Add folder into db
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		public bool AddFolder(Folder folder)
		{
            // A non-empty folder id that already exists makes the method return false without
            // inserting. Empty ids skip this check.
            if (!string.IsNullOrEmpty(folder.FolderId))
            {
                String command = string.Format(@"SELECT folder_id FROM folders where folder_id='{0}'", folder.FolderId);
                // Returning from inside the loop disposes the enumerator, which releases the lock.
                foreach (object[] row in ExecuteQuery(command, 100))
                {
                    Logger.Instance.WriteLog("ERROR: DB folder_id duplicity detected!");
                    return false;
                } // foreach
            }

			// Display paths and names go in as parameters while the other fields are formatted
			// into the text. autosync is forced to 1 when the SetAddedFolderAutoSync setting is
			// on, and otherwise follows the folder.
			string sQuery = string.Format(@"INSERT INTO folders (folder_id,parent_id,outlook_id,outlook_parent_id,full_path,name,owner,type,is_default,share,rights,uidvalidity,highestmodseq,lastsynctime,autosync,outlook_full_path,outlook_name) 
                                  VALUES ('{0}','{1}','{2}','{3}',@displayPath,@displayName,'{6}',{7},{8},'{9}','{10}',{11},{12},{13},{14},@OutlookDisplayPath,@OutlookDisplayName)",
				folder.FolderId,
				folder.ParentFolderId,
				folder.OutlookId,
				folder.OutlookParentId,
				folder.DisplayPath,
				folder.DisplayName,
				folder.Owner,
				(int)folder.DefaultFolderType,
				Convert.ToInt16(folder.IsDefault),
				(int)folder.ShareType,
				(int)folder.FolderSessionRights,
				folder.UidValidity,
				folder.HighestModSeq,
				folder.LastSyncTime.Ticks,
				ConnectorSettings.Instance.SetAddedFolderAutoSync ? 1 : Convert.ToInt32(folder.IsAutomaticallySynchronized),
				folder.OutlookDisplayPath,
				folder.OutlookDisplayName
				);

			// Runs the command directly instead of through ExecuteNonQueryCommand, so it is
			// neither locked nor logged.
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@displayPath", folder.DisplayPath));
				cmd.Parameters.Add(new SQLiteParameter(@"@displayName", folder.DisplayName));
				cmd.Parameters.Add(new SQLiteParameter(@"@OutlookDisplayPath", folder.OutlookDisplayPath));
				cmd.Parameters.Add(new SQLiteParameter(@"@OutlookDisplayName", folder.OutlookDisplayName));
				try
                {
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return true;
		} // public bool AddFolder ( folder )


		/// <summary>
		///  Remove all items and all events from given folder
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		public bool EmptyFolder(Folder folder)
		{
			// Deletes the folder's items, then its events, then its ignore entries. Only a failure
			// of the first step makes the method return false; the later two log their own errors.
			string sQuery = string.Format(@"DELETE FROM items WHERE folderentryid = '{0}'", folder.OutlookId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			DeleteItemEvents(folder);
			DeleteIgnoredHash(folder);
			return true;
		} // public bool EmptyFolder ( folder )


		/// <summary>
		///  Delete folder from db (and clear all items)
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		public bool DeleteFolder(Folder folder)
		{
			// The folder row is removed first; a failure here returns false before any item is
			// touched.
			string sQuery = string.Format(@"DELETE FROM folders WHERE outlook_id = '{0}'", folder.OutlookId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			// The outcome then depends on clearing the folder's items.
			return EmptyFolder(folder);
		} // public bool DeleteFolder ( folder )

		public bool DeleteInvalidFolders()
		{
			// Removes folder rows whose folder_id is NULL or empty, such as rows written by
			// AddFolder with no id.
			string sQuery = string.Format(@"DELETE FROM folders WHERE folder_id IS NULL OR folder_id = ''");
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool DeleteInvalidFolders ()

		/// <summary>
		///  Update default folder into db
		/// </summary>
		public bool UpdateDefaultFolder(Folder folder)
		{
			// The row is found by outlook id, and the path and name go in as parameters.
			string sQuery = string.Format(@"UPDATE folders SET folder_id='{0}',parent_id='{1}',full_path=@displayPath,name=@displayName,owner='{4}',share={5},rights={6} WHERE outlook_id=='{7}'",
				folder.FolderId,
				folder.ParentFolderId,
				folder.DisplayPath,
				folder.DisplayName,
				folder.Owner,
				(int)folder.ShareType,
				(int)folder.FolderSessionRights,
				folder.OutlookId
				);
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@displayPath", folder.DisplayPath));
				cmd.Parameters.Add(new SQLiteParameter(@"@displayName", folder.DisplayName));
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return true;
		} // public bool UpdateDefaultFolder ( folder )


		/// <summary>
		///  Renames folder in db, params say which id to use when searching record to update
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="fromServer"></param>
		/// <returns></returns>
		public bool RenameFolder(Folder folder,bool fromServer)
		{
			string sQuery;
			// When the rename comes from the server, the row is found by folder_id; otherwise by
			// outlook_id.
			if (fromServer)
			{
				sQuery = string.Format(@"UPDATE folders SET parent_id='{0}',outlook_parent_id='{1}',full_path=@displayPath,name=@displayName,outlook_full_path=@OutlookDisplayPath,outlook_name=@OutlookDisplayName WHERE folder_id=='{6}'", folder.ParentFolderId, folder.OutlookParentId, folder.DisplayPath, folder.DisplayName, folder.OutlookDisplayPath, folder.OutlookDisplayName, folder.FolderId);
			}
			else
			{
				sQuery = string.Format(@"UPDATE folders SET parent_id='{0}',outlook_parent_id='{1}',full_path=@displayPath,name=@displayName,outlook_full_path=@OutlookDisplayPath,outlook_name=@OutlookDisplayName  WHERE outlook_id=='{6}'", folder.ParentFolderId, folder.OutlookParentId, folder.DisplayPath, folder.DisplayName,folder.OutlookDisplayPath, folder.OutlookDisplayName, folder.OutlookId);
			}
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@displayPath", folder.DisplayPath));
				cmd.Parameters.Add(new SQLiteParameter(@"@displayName", folder.DisplayName));
				cmd.Parameters.Add(new SQLiteParameter(@"@OutlookDisplayPath", folder.OutlookDisplayPath));
				cmd.Parameters.Add(new SQLiteParameter(@"@OutlookDisplayName", folder.OutlookDisplayName));
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return true;
		} // public bool RenameFolder ( folder, fromServer )

		public bool ChangeNoSelectFolderProperty(Folder folder)
		{
			// The expression -x+1 flips a 0/1 flag: 0 becomes 1 and 1 becomes 0. A value outside
			// 0/1 would not toggle cleanly.
			string sQuery = string.Format(@"UPDATE folders SET noselect_folder=-noselect_folder+1 WHERE folder_id=='{0}'", folder.FolderId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool ChangeNoSelectFolderProperty ( folder )

		public bool ChangeGALFolderProperty(Folder folder)
		{
			// Same 0/1 toggle applied to gal_folder.
			string sQuery = string.Format(@"UPDATE folders SET gal_folder=-gal_folder+1 WHERE folder_id=='{0}'", folder.FolderId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool ChangeGALFolderProperty ( folder )

		public bool ChangeLinkFolderProperty(Folder folder)
		{
			// Same 0/1 toggle applied to link_folder.
			string sQuery = string.Format(@"UPDATE folders SET link_folder=-link_folder+1 WHERE folder_id=='{0}'", folder.FolderId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool ChangeLinkFolderProperty ( folder )

		public bool ChangeFolderABStatus(Folder folder)
		{
			// Same 0/1 toggle applied to ab_status.
			string sQuery = string.Format(@"UPDATE folders SET ab_status=-ab_status+1 WHERE folder_id=='{0}'", folder.FolderId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool ChangeFolderABStatus ( folder )


		/// <summary>
		///  Update folder access rights in db
		/// </summary>
		public bool UpdateFolderAccessRights(Folder folder)
		{
			// The rights enum is stored as its integer value, matched by folder_id.
			string sQuery = string.Format(@"UPDATE folders SET rights={0} WHERE folder_id=='{1}'",
				(int)folder.FolderSessionRights,
				folder.FolderId
				);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool UpdateFolderAccessRights ( folder )


		/// <summary>
		///  Update folder sharetype in db
		/// </summary>
		public bool UpdateFolderShareType(Folder folder)
		{
			// The share type enum is stored as an integer, matched by folder_id.
			string sQuery = string.Format(@"UPDATE folders SET share={0} WHERE folder_id=='{1}'",
				(int)folder.ShareType,
				folder.FolderId
				);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool UpdateFolderShareType ( folder )

		/// <summary>
		///  Update folder uidvalidity in db
		/// </summary>
		public bool UpdateFolderUidValidity(Folder folder, long uidValidity)
		{
			bool result = false;
			// Unlike the two methods above, this one matches by outlook_id.
			string command = string.Format("UPDATE folders SET uidvalidity={0} WHERE outlook_id=='{1}'",
				uidValidity,
				folder.OutlookId
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool UpdateFolderUidValidity ( folder, uidValidity )

		/// <summary>
		///  Update folder autosync flag in db
		/// </summary>
		public bool UpdateFolderAutoSyncAndSpecialFlags(Folder folder)
		{
			bool result = false;
			// Each flag is stored as an integer 0 or 1, and the special flags as their integer
			// value.
			string command = string.Format("UPDATE folders SET autosync={0},syncallsubfolders={1},specialflags={2} WHERE outlook_id='{3}'",
				Convert.ToInt32(folder.IsAutomaticallySynchronized),
				Convert.ToInt32(folder.SyncAllSubFolders),
				Convert.ToInt32(folder.SpecialFlags),
				folder.OutlookId
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool UpdateFolderAutoSyncAndSpecialFlags ( folder )


		/// <summary>
		///  Update non-default folder into db
		/// </summary>
		public bool UpdateUndefaultFolder(Folder folder, Folder folderParent)
		{
			// A null folder returns false before any SQL is built.
			if (folder == null) return false;
			bool result = false;
			// The new values are bound as parameters. outlook_full_path receives DisplayPath and
			// outlook_name receives DisplayName, the same values as full_path and name.
			string command = string.Format("UPDATE folders SET parent_id=@parentId,outlook_id='{0}',outlook_parent_id=@outlookParentId,full_path=@displayPath,name=@name,outlook_full_path=@outlookDisplayPath,outlook_name=@outlookDisplayName WHERE outlook_id='{5}'",
					folder.OutlookId,
					folder.DisplayPath,
                    folder.Name,
					folder.DisplayPath,
					folder.DisplayName,
					folder.OutlookId
				);
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = command;
				// A missing parent is stored as "0" in both parent columns, which GetFoldersTree
				// and GetParentBaseFolder treat as a top-level folder.
				cmd.Parameters.Add(new SQLiteParameter(@"@parentId", folderParent == null ? "0" : folderParent.FolderId));
				cmd.Parameters.Add(new SQLiteParameter(@"@outlookParentId", folderParent == null ? "0" : folderParent.OutlookId));
				cmd.Parameters.Add(new SQLiteParameter(@"@displayPath", folder.DisplayPath ?? ""));
				cmd.Parameters.Add(new SQLiteParameter(@"@name", folder.Name ?? ""));
				cmd.Parameters.Add(new SQLiteParameter(@"@outlookDisplayPath", folder.DisplayPath ?? ""));
				cmd.Parameters.Add(new SQLiteParameter(@"@outlookDisplayName", folder.DisplayName ?? ""));
				try
				{
					cmd.ExecuteNonQuery();
					result = true;
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					result = false;
				}
			}
			return result;
		} // public bool UpdateUndefaultFolder ( folder, folderParent )

		/// <summary>
		/// Update lastSyncTime into db
		/// </summary>
		public bool UpdateFolder(Folder folder)
		{
			bool result = false;
			// Writes the sync anchor fields together: highest modseq, last sync time in ticks, and
			// uid validity.
			string command = string.Format("UPDATE folders SET highestmodseq={0},lastsynctime={1}, uidvalidity={2} WHERE outlook_id='{3}'",
				folder.HighestModSeq,
				folder.LastSyncTime.Ticks,
				folder.UidValidity,
				folder.OutlookId
			);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool UpdateFolder ( folder )


		/// <summary>
		///  Update all folders autosync flag in db
		/// </summary>
		public bool UpdateFoldersAutoSync(bool autosync)
		{
			bool result = false;
			// Trash, Journal and None folders keep their autosync value; every other type gets the
			// new value.
			string command = string.Format("UPDATE folders SET autosync={0} WHERE type != '{1}' AND type != '{2}' AND type != '{3}'",
				Convert.ToInt32(autosync),
				(int)DefaultFolderType.Trash,
				(int)DefaultFolderType.Journal,
				(int)DefaultFolderType.None
				);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool UpdateFoldersAutoSync ( autosync )

        /// <summary>
        /// Get list of autosync folder names
        /// </summary>
        public List<string> GetFoldersNameAutoSync()
        {
            List<string> targetFolders = new List<string>();
            // Returns column 4 (full_path) of each folder with autosync equal to 1.
            string command = string.Format("SELECT * FROM folders WHERE autosync=1");
            foreach (object[] row in ExecuteQuery(command, 100))
            {
                targetFolders.Add(row[4] as string);
            }
            return targetFolders;
        } // public List<string> GetFoldersNameAutoSync ( )


		/// <summary>
		/// Are all folders set to auto sync 
		/// </summary>
		public bool IsAllFoldersAutoSync()
		{
			bool result = false;
			// Counts non-excluded folders that still have autosync 0, using the same type
			// exclusions as UpdateFoldersAutoSync.
			string command = string.Format(@"SELECT COUNT(*) FROM folders WHERE autosync={0} AND type != '{1}' AND type != '{2}' AND type != '{3}'",
				0,
				(int)DefaultFolderType.Trash,
				(int)DefaultFolderType.Journal,
				(int)DefaultFolderType.None
				);
			try
			{
				// COUNT returns a long; zero means every eligible folder is auto-synced. Any error
				// yields false.
				long count = (long)ExecuteSingleQuery(command);
				result = count == 0;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				result = false;
			}
			return result;
		} // public bool IsAllFoldersAutoSync ()

		#endregion
		/// <summary>
		/// Delete whole database
		/// </summary>
		public void DeleteDB()
		{
			// Empties the three core tables but leaves the schema, settings, provisions and the
			// version journal in place.
			this.ExecuteNonQueryCommand("delete from items");
			this.ExecuteNonQueryCommand("delete from folders");
			this.ExecuteNonQueryCommand("delete from itemevents");
		} // public void DeleteDB ()


		/// <summary>
		/// Delete given table
		/// </summary>
		/// <param name="tableName"></param>
		public void DeleteTable(string tableName)
		{
			// Checks existence first, so dropping a missing table does nothing instead of
			// throwing.
			if (TableExists(tableName))
			{
				this.ExecuteNonQueryCommand(string.Format("drop table '{0}'", tableName));
			}
		} // public void DeleteTable ( tableName )


		/// <summary>
		///  Get item using its entryId across all folders
		/// </summary>
		/// <param name="entryID"></param>
		/// <returns></returns>
		public Item GetItemGlobal(string entryID)
		{
			// Searches every folder for the entry id and keeps the first row whose folder still
			// exists.
			string command = string.Format("select * from items where (entryid='{0}')", entryID);
			Item item = null;
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				string folder_id = (string)row[1];
				Folder folder = GetFolder(folder_id);
				// Rows whose folder is no longer stored are skipped, and the loop moves on to the
				// next match.
				if (folder != null)
				{
					item = new Item(folder);
					SetItemFromRow(item, row);
					Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(4) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
					break;
				}
			} // foreach
			return item;
		} // public Item GetItemGlobal ( entryID )


		/// <summary>
		///  Get item for given folder and entryId
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="entryID"></param>
		/// <returns></returns>
		public Item GetItem(Folder folder, string entryID)
		{
			Item item = null;
			// Same as the global lookup but restricted to one folder, so the folder is taken from
			// the argument rather than resolved from the row.
			string command = string.Format("select * from items where (entryid='{0}') and (folderentryid='{1}')", entryID, folder.OutlookId);
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				item = new Zaltavex.OutlookConnectorObjects.Objects.Item(folder);
				SetItemFromRow(item, row);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(5) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
				break;
			} // foreach
			return item;
		} // public Item GetItem ( Folder folder, string entryID )

		public Item GetItem(string folderEntryId, string entryID)
		{
			Item item = null;
			string command = string.Format("select * from items where (entryid='{0}') and (folderentryid='{1}')", entryID, folderEntryId);
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				// The folder is given only as an id, so the item gets no folder at construction;
				// SetItemFromRow resolves ParentFolder from the row.
				item = new OutlookConnectorObjects.Objects.Item(null);
				SetItemFromRow(item, row);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(5) Constructing item: {0} in {1}", item.EntryID, folderEntryId));
				break;
			} // foreach
			return item;
		} // public Item GetItem ( string folderEntryId, string entryID )


		/// <summary>
		///  Get list of not downloaded items
		/// </summary>
		/// <returns></returns>
		public List<string> GetNotDownloadedItems(bool limitSize, int sizeLimit)
		{
			List<string> items = new List<string>();
			string command;
			// Without a limit, every item with downloaded=0 is returned. With a limit, only items
			// whose size is at or below sizeLimit are returned, e.g. 1048576 keeps items up to one
			// mebibyte.
			if (!limitSize)
			{
				command = string.Format("select entryid from items where downloaded=0");
			}
			else
			{
				command = string.Format("select entryid from items where downloaded=0 and size<={0}", sizeLimit);
			}

			foreach (object[] row in ExecuteQuery(command, 100))
			{
				items.Add(row[0] as string);
			} // foreach
			return items;
		} // public List <string> GetNotDownloadedItems ()


		/// <summary>
		///  Get items using their entryIds across all folders
		/// </summary>
		/// <param name="entryList"></param>
		/// <returns></returns>
		public List<Item> GetItemsGlobal(List<string> entryList)
		{
			List<Item> items = new List<Item>();
			// Loads items in OR chunks of entry ids, so a long list becomes several SELECTs.
			List<string> conditionList = ListConditionEntryId(entryList);
			Folder folder = null;
			foreach (string condition in conditionList)
			{
				string command = string.Format("select * from items where {0}", condition);
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					string folderEntryId = (string)row[1];
					// Keeps the last resolved folder and looks it up again only when the row's
					// folder id changes, saving one query per consecutive row from the same
					// folder.
					if (folder == null || folder.OutlookId != folderEntryId)
					{
						folder = GetFolder(folderEntryId);
					} // if
					if (folder != null)
					{
						Item item = new Item(folder);
						SetItemFromRow(item, row);
						Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(6) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
						items.Add(item);
					} // if
				} // foreach
			} // foreach (condition)
			return items;
		} // public List<Item> GetItemsGlobal ( entryList )


		/// <summary>
		///  Return list of items for given uid list
		/// </summary>
		public List<Item> GetItems(Folder folder, List<long> uidList)
		{
			List<Item> items = new List<Item>();
			// Short lists use SQL OR conditions. At 1000 or more uids, the whole folder is read
			// and filtered in memory instead.
			if (uidList.Count < 1000)
			{
				List<string> conditionList = ListConditionUid(uidList);
				foreach (string condition in conditionList)
				{
					items.AddRange(GetItems(folder, condition));
				}
			}
			else
			{
				// Building the dictionary removes duplicate uids: a second Add of the same uid
				// throws, is logged, and is skipped.
				Dictionary<long, bool> uidincludeHash = new Dictionary<long, bool>();
				foreach (long l in uidList)
				{
					try
					{
						uidincludeHash.Add(l, true);
					}
					catch (Exception e)
					{
						DoLog(LogLevel.Error, e.Message);
					}
				}
				items.AddRange(GetItems(folder, uidincludeHash));
			}
			return items;
		} // public List <Item> GetItems ( folder, uidList )

		/// <summary>
		///  Return list of items for given gwid list
		/// </summary>
		public List<Item> GetItems(Folder folder, List<string> gwidList)
		{
			List<Item> items = new List<Item>();
			// Gwid lookups are always chunked, with no in-memory fallback.
			List<string> conditionList = ListConditionGWId(gwidList);
			foreach (string condition in conditionList)
			{
				items.AddRange(GetItems(folder, condition));
			}
			return items;
		} // public List <Item> GetItems ( folder, gwidList )


		/// <summary>
		///  Return list of items for given uid intervals
		/// </summary>
		public List<Item> GetItems(Folder folder, List<Tuple<long, long>> intervals)
		{
			List<Item> items = new List<Item>();
			// Each interval becomes a uid range or an equality test, and the intervals are then
			// chunked into OR statements.
			List<string> conditionList = ListConditionUidInterval(intervals);
			foreach (string condition in conditionList)
			{
				items.AddRange(GetItems(folder, condition));
			}
			return items;
		} // public List <Item> GetItems ( folder, intervals )


		/// <summary>
		/// Get items of folder that are not in given collection
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="excludeHash"></param>
		/// <returns></returns>
		public List<Item> GetItems(Folder folder, Dictionary<string, bool> excludeHash)
		{
			string command = string.Format("select * from items where (folderentryid='{0}')", folder.OutlookId);
			List<Item> itemList = new List<Item>();
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				string id = (string)row[4];
				// Reads every row of the folder and keeps those whose entry id (column 4) is not
				// in the exclusion set.
				if (!excludeHash.ContainsKey(id))
				{
					Item item = new Item(folder);
					SetItemFromRow(item, row);
					Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(7) Constructing item: {0} in {1}", item.EntryID, folder.OutlookId));
					itemList.Add(item);
				}
			} // foreach
			return itemList;
		} // public List<Item> GetItems ( Folder folder, Dictionary excludeHash )


		/// <summary>
		/// Get items of folder whose uids are in given collection
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="uidincludeHash"></param>
		/// <returns></returns>
		public List<Item> GetItems(Folder folder, Dictionary<long, bool> uidincludeHash)
		{
			string command = string.Format("select * from items where (folderentryid='{0}')", folder.OutlookId);
			List<Item> itemList = new List<Item>();
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				// Reads every row of the folder and keeps those whose uid (column 2) is in the
				// inclusion set. This is the path taken for 1000 or more uids.
				long uid = (long)row[2];
				if (uidincludeHash.ContainsKey(uid))
				{
					Item item = new Item(folder);
					SetItemFromRow(item, row);
					Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(8) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
					itemList.Add(item);
				}
			} // foreach
			return itemList;
		} // public List<Item> GetItems ( Folder folder, Dictionary uidincludeHash )


		/// <summary>
		/// Get all items of given folder keyed by entry id
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		public Dictionary<string, Item> GetItems(Folder folder)
		{
			string command = string.Format("select * from items where (folderentryid='{0}')", folder.OutlookId);
			Dictionary<string, Item> itemList = new Dictionary<string, Item>();
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				string id = (string)row[4];
				// Rows without an entry id cannot be keyed and are skipped.
				if (string.IsNullOrEmpty(id)) continue;
				Item item = new Item(folder);
				SetItemFromRow(item, row);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(9) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
				// A duplicate entry id throws on Add and is logged, so the first row with that id
				// is the one kept.
				try
				{
					itemList.Add(id, item);
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
				}
			} // foreach
			return itemList;
		} // public Dictionary<string, Item> GetItems ( Folder folder)



        public List<Item> GetItemsExcludedSync(Folder folder)
        {
            List<Item> itemList = new List<Item>();
            // Only event folders take part, and only when a positive day window is configured;
            // otherwise an empty list is returned.
            if ( folder.DefaultFolderType == DefaultFolderType.Event && ConnectorSettings.Instance.EventsSyncForNDays > 0 )
            {
                lock ( Locker ) {
                    string command = @"select * from items  where (folderentryid='{0}') AND submittime < {1}";
                    // Returns items submitted before now minus N days. For N = 30, an item
                    // submitted 45 days ago is returned and one submitted 10 days ago is not. Rows
                    // with NULL submittime fail the comparison and are never returned.
                    command = string.Format(command, folder.OutlookId, DateTime.Now.AddDays(-ConnectorSettings.Instance.EventsSyncForNDays).Ticks);
                    foreach ( object [] row in ExecuteQuery ( command, 100 ) ) {
                        string id = (string)row[4];
                        if ( string.IsNullOrEmpty ( id ) ) continue;
                        Item item = new Item ( folder );
                        SetItemFromRow ( item, row );
                        try {
                            itemList.Add ( item );
                        } catch ( Exception e ) {
                            DoLog ( LogLevel.Error, e.Message );
                        }
                    } // foreach
                }
            }
            return itemList;
        }

		/// <summary>
		///  Return list of items that has localcommit flag set to false
		/// </summary>
		/// <returns></returns>
		public List<Item> GetNotLocalCommitedItems(List<long> deleteList)
		{
			// Ordering by folder makes the cached-folder check below hit for runs of rows from the
			// same folder.
			string command = @"select * from items where localcommit=0 order by folderentryid";
			List<Item> items = new List<Item>();
			Folder folder = null;
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				string folderEntryId = (string)row[1];
				if (folder == null || folder.OutlookId != folderEntryId)
				{
					folder = GetFolder(folderEntryId);
				} // if

				// When the row's folder no longer exists, its itemid is appended to the caller's
				// list, meant for DeleteItems(List<long>), and no item is built.
				if (folder == null)
				{
					deleteList.Add((long)row[0]);
					continue;
				} // if

				Item item = new Item(folder);
				SetItemFromRow(item, row);
				Logger.Instance.WriteLog(LogLevel.ExtendPriority, string.Format(@"(10) Constructing item: {0} in {1} ({2})", item.EntryID, folder.OutlookId, folder.Name));
				items.Add(item);
			} // foreach
			return items;
		} // public List <Item> GetNotLocalCommitedItems ()


		public bool ClearAnchor(Folder folder)
		{
			bool result = false;
			// Resetting highestmodseq to 0 clears the stored sync anchor for the folder.
			string command = string.Format("update folders set highestmodseq=0 where (outlook_id='{0}')",
				folder.OutlookId
			);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool ClearAnchor ( folder )
		#region Item Events methods

		/// <summary>
		///  Add folder events into db
		/// </summary>
		/// <param name="events"></param>
		/// <returns></returns>
		public bool AddFolderEvent(List<Tuple<string, string, string, int>> events)
		{
			lock (Locker)
			{
				DoLog(LogLevel.NormalPriority, string.Format(@"Add folder event engaged"));
				bool result = true;
				// Inserts every event in one transaction under the lock; the per-event method
				// reports failures only through the result flag.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Tuple<string, string, string, int> item in events)
					{
						result &= AddFolderEvent(item.Item1, item.Item2, item.Item3, item.Item4);
						DoLog(LogLevel.NormalPriority, string.Format(@"Add folder event to database"));
					}
					m_dbConnTransaction.Commit();
				} // using
				return result;
			}
		} // public bool AddFolderEvent ( events )

		public void UpdateSubmitTimeItems(List<Item> results, Folder folder)
		{
			// Fills submittime for rows of the folder that still have it NULL, taking the value
			// from the matching item in results.
			string temp_query = $"select itemid, gwid from items where folderentryid='{folder.OutlookId}' and submittime is NULL";
			foreach (object[] row in ExecuteQuery(temp_query, 100))
			{
				string itemId = row[0].ToString();
				string gwId = row[1].ToString();
				try
				{ 
					// Finds the item whose IWId equals the row's gwid. When none matches, the null
					// item throws, the error is logged, and the next row is processed.
					Item temp_item = (Item)results.Find(i => i.IWId == gwId);
					temp_query = $"update items set submittime = '{temp_item.InternalDate.Ticks}' where itemid = {itemId}";
					ExecuteNonQueryCommand(temp_query);
				}
				catch (Exception ex)
				{
					Logger.Instance.WriteLog(LogLevel.Error, $"Unable to update item {itemId}: {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Full update
		/// </summary>
		/// <param name="item"></param>
		/// <param name="id"></param>
		public void FullUpdateItem(Zaltavex.OutlookConnectorObjects.Objects.Item item, string id)
		{
			// Rewrites every main column of the row found by the given old entry id, which lets
			// the entry id itself change. It resets localcommit to 0 and remotecommit to 1, and
			// leaves submittime, permissions and readreceipt unchanged.
			string command = $"update items set folderentryid='{item.ParentFolder.OutlookId}',uid='{item.Uid}',entryid='{item.EntryID}',gwid='{item.IWId}',modseq='{item.ModSeq}',lastmodificationtime='{item.LastModificationTime.Ticks}',size='{item.ExpectedSize}',downloaded='{Convert.ToInt32(item.FullyDownloaded)}',flags='{item.FlagsNum}',instancekey='{""}',contenthash='{item.ContentHash}',localcommit='{0}',remotecommit='{1}',specialattributes='{item.SpecialAttributes}',contentsize='{item.ContentSize}',unread='{(item.IsSeen ? 0 : 1)}',tags_hash='{item.CreatedTagsHash}',user_is_creator='{(item.UserIsCreator?1:0)}' where entryid='{id}'";
			try
			{
				ExecuteNonQueryCommand(command);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
		}


		public int GetItemsCount(Folder folder)
		{
			string command = string.Format("select count(itemid)  from items where (folderentryid='{0}')", 
				folder.OutlookId
				);
			// SQLite returns COUNT as a long; it is narrowed to int for callers.
			long result = (long)ExecuteSingleQuery(command);
			return (int)result;
		} // public int GetItemsCount ( folder )

		public int GetFolderCount()
		{
			Int32 folderCount = 0;
			string command = string.Format("select count(outlook_id) from folders");
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				// COUNT always yields one row, so the loop reads it once and stops.
				folderCount = Convert.ToInt32(row[0]);
				break;
			} 
			return folderCount;
		}

		#endregion

		#region Folder methods

		/// <summary>
		/// Returns the top-most ancestor of given folder that is stored in db
		/// </summary>
		public Folder GetParentBaseFolder(Folder folder)
		{
			Folder parentBase = null;

			try
			{
				Dictionary<string, bool> processed = new Dictionary<string, bool>();
				// A parent id that is empty or "0" marks a top-level folder, which is returned as
				// its own base.
				if (!string.IsNullOrEmpty(folder.RawOutlookParentId) && folder.RawOutlookParentId != "0")
				{
					if (processed.ContainsKey(folder.RawOutlookParentId))
					{
						return folder;
					}
					processed.Add(folder.RawOutlookParentId, true);
					// Follows the parent link through the stored folders only; when the parent is
					// missing from the database, the current folder is the topmost stored
					// ancestor.
					Folder parentFolder = GetFolder(folder.RawOutlookParentId);

					if (parentFolder != null)
					{
						// Recurses one level up. For a chain C→B→A where A has parent "0", the
						// result is A.
						return GetParentBaseFolder(parentFolder);
					}
					else
					{
						return folder;
					}
				}
				else
				{
					return folder;
				}
			}
			catch
			{
                
			}
			// Reached only when an exception was swallowed, in which case the method returns null.
			return parentBase;
		} // public Folder GetParentBaseFolder ( folder )


		/// <summary>
		/// Get folder
		/// </summary>
		/// <param name="entryID"></param>
		/// <returns></returns>
		public Folder GetFolder(string entryID)
		{
			Folder folder = null;
			// Matches by outlook id and returns the first row that maps cleanly; rows that fail to
			// map are skipped.
			string command = string.Format("select * from folders where (outlook_id='{0}')", entryID);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				Zaltavex.OutlookConnectorObjects.Objects.Folder subFolder = new Folder();
				if (SetFolderFromRow(result, subFolder))
				{
					folder = subFolder;
					break;
				}
			} // foreach
			return folder;
		}




		/// <summary>
		/// Returns tree of storage folders with fake Storage as root folder
		/// </summary>
		public Folder GetFoldersTree()
		{
			Folder fakeRoot = null;

			// Indexes folders by outlook id so that parents can be found in one pass; the first
			// folder with a given id wins.
			Dictionary<string, Folder> outlookIdsDict = new Dictionary<string, Folder>();

			List<Folder> folders = GetFolders();

			// When any folder row fails to map, GetFolders returns null and the tree is null as
			// well.
			if (folders != null)
			{
				fakeRoot = new Folder();

				//build dictionary
				foreach (Folder folder in folders)
				{
					if (!outlookIdsDict.ContainsKey(folder.OutlookId))
					{
						outlookIdsDict.Add(folder.OutlookId, folder);
					}
				}

				foreach (Folder folder in folders)
				{
					// A folder whose parent id is set but not stored is attached to neither a
					// parent nor the root, so it is missing from the tree.
					if (!string.IsNullOrEmpty(folder.RawOutlookParentId) && folder.RawOutlookParentId != "0")
					{
						Folder parent;
						if (outlookIdsDict.TryGetValue(folder.RawOutlookParentId, out parent))
						{
							parent.AddSubfolder(folder);
							folder.Parent = parent;
						}
					}
					else
					{
						// Top-level folders hang under a placeholder root that is not stored in
						// the database.
						folder.Parent = fakeRoot;
						fakeRoot.AddSubfolder(folder);
					}
				}
			}

			return fakeRoot;
		} // public Folder GetFoldersTree ()

		public List<Folder> GetAutoSyncFolders(string currentFolderId)
		{
			List<Folder> folders = new List<Folder>();

			// Returns the auto-synced folders plus the given folder, even when that folder has
			// autosync off.
			string command = string.Format(@"select * from folders where autosync = 1 OR outlook_id = '{0}'", currentFolderId);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				Folder subFolder = new Folder();
				if (SetFolderFromRow(result, subFolder))
				{
					folders.Add(subFolder);
				}
				else
				{
					folders = null;
					break;
				}

			}

			return folders;
		}

		/// <summary>
		/// Returns all Folders in storage database
		/// </summary>
		public List<Folder> GetFolders()
		{
			List<Folder> folders = new List<Folder>();

			string command = string.Format("select * from folders");
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				Folder subFolder = new Folder();
				if (SetFolderFromRow(result, subFolder))
				{
					folders.Add(subFolder);
				}
				else
				{
					// All-or-nothing: one row that fails to map makes the whole result null, and
					// callers must treat null as failure.
					folders = null;
					break;
				}

			}

			return folders;
		} // public List <Folder> GetFolders ()


		public List<Folder> GetFolders (string paths) {
			List<Folder> folders = new List<Folder> ();

			// The argument goes into IN (...) verbatim, so the caller must pass a ready-made list
			// such as "'a','b'".
			string command = string.Format ( "select * from folders where folder_id in ({0})", paths );
			foreach ( object [] result in ExecuteQuery ( command, 100 ) ) {
				Folder subFolder = new Folder ();
				if ( SetFolderFromRow ( result, subFolder ) ) {
					folders.Add ( subFolder );
				} else {
					folders = null;
					break;
				}

			}

			return folders;
		} // public List <Folder> GetFolders ( paths )
        
        /// <summary>
        /// Returns all Folders of given type in storage database
        /// </summary>
        public List<Folder> GetFolders(DefaultFolderType type)
        {
            List<Folder> folders = new List<Folder>();

            // Filters by the stored integer value of the folder type enum.
            string command = string.Format("select * from folders where type = {0}",(int)type);
            foreach (object[] result in ExecuteQuery(command, 100))
            {
                Folder subFolder = new Folder();
                if (SetFolderFromRow(result, subFolder))
                {
                    folders.Add(subFolder);
                }
                else
                {
                    folders = null;
                    break;
                }
            }

            return folders;
        } // public List <Folder> GetFolders ( type )


		/// <summary>
		/// Used for sync of archive folders 
		/// </summary>
		public List<Folder> GetArchiveFolders()
		{
			List<Folder> folders = new List<Folder>();
			// Returns folders whose share column equals the Archive share type, with the same
			// all-or-nothing rule as GetFolders.
			string command = string.Format("select * from folders where share = {0}", (int)ShareType.Archive);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				Folder subFolder = new Folder();
				if (SetFolderFromRow(result, subFolder))
				{
					folders.Add(subFolder);
				}
				else
				{
					folders = null;
					break;
				}
			}
			return folders;
		} // public List<Folder> GetArchiveFolders()


		/// <summary>
		/// Set given folder
		/// </summary>
		/// <param name="result"></param>
		/// <param name="subFolder"></param>
		/// <returns></returns>
		public bool SetFolderFromRow(object[] result, Folder subFolder)
		{
			bool bRtn = false;
			try
			{
				// Reads folders rows by position in the order declared in InitializeTables: 0
				// folder_id through 18 outlook_name, then 19 ab_status, 20 link_folder, 21
				// gal_folder and 24 noselect_folder. Columns 22 and 23 (is_administered,
				// resync_requested) are read through their own queries.
				subFolder.FolderId = result[0] as string;
				subFolder.RawFolderParentId = result[1] as string;
				subFolder.OutlookId = result[2] as string;
				subFolder.RawOutlookParentId = result[3] as string;
				subFolder.DisplayPath = result[4] as string;
				subFolder.DisplayName = result[5] as string;
				subFolder.Owner = result[6] as string;
				// The stored type is unboxed straight into the enum, while share and rights are
				// unboxed as long before the cast.
				subFolder.DefaultFolderType = (DefaultFolderType)result[7];
				subFolder.IsDefault = Convert.ToBoolean(result[8]);
				subFolder.ShareType = (ShareType)(long)result[9];
				subFolder.FolderSessionRights = (SessionRights)(long)result[10];
				subFolder.UidValidity = (long)result[11];
				subFolder.HighestModSeq = (long)result[12];
				subFolder.LastSyncTime = new DateTime((long)result[13]);
				// The flag is true only when column 14 holds a boxed int that is nonzero; any
				// other boxed value, DBNull included, gives false. Columns 15 and 16 follow the
				// same rule.
				subFolder.IsAutomaticallySynchronized = (result[14] as int?) != null && Convert.ToBoolean(result[14] as int?);
				subFolder.SyncAllSubFolders = (result[15] as int?) != null && Convert.ToBoolean(result[15] as int?);
				subFolder.SpecialFlags = (result[16] as int?) != null ? (int)result[16] : 0;

				// Empty Outlook-side path or name columns fall back to the server-side display
				// values.
				string outlookFullPath = result[17] as string;
				if (String.IsNullOrEmpty(outlookFullPath))
					subFolder.OutlookDisplayPath = subFolder.DisplayPath;
				else
					subFolder.OutlookDisplayPath = outlookFullPath;
				string outlookName = result[18] as string;
				if (String.IsNullOrEmpty(outlookName))
					subFolder.OutlookDisplayName = subFolder.DisplayName;
				else
					subFolder.OutlookDisplayName = outlookName;

				// These columns are declared with a "0" default, so Convert.ToBoolean sees 0 or 1.
				// A DBNull value would throw and make the method return false.
				subFolder.ABStatus = Convert.ToBoolean(result[19]);
				subFolder.IsLinkFolder = Convert.ToBoolean(result[20]);
				subFolder.IsGal = Convert.ToBoolean(result[21]);
				subFolder.IsNoSelect = Convert.ToBoolean(result[24]);
				bRtn = true;
			}
			catch ( Exception ex )
			{
				Logger.Instance.WriteLog ( "Exception in setfolderfromrow " + subFolder.FolderId + " " + ex.Message + " "+ex.StackTrace );
				bRtn = false;
			}
			return bRtn;
		} // public bool SetFolderFromRow ( result, subFolder )

		#region Resync methods

		/// <summary>
		/// Returns true if calendar resynchronization is requested
		/// </summary>
		public bool CalendarResyncIsRequested(string folderId)
		{
			lock (m_locker)
			{
				bool result = false;
				try
				{
					// A folder with no row gives null, so the cast throws, the error is logged,
					// and the answer is false.
					object requested = ExecuteSingleQuery(string.Format(@"SELECT resync_requested FROM folders WHERE folder_id='{0}'", folderId));
					result = (long)requested == 1;
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get status of calendar resync", e.Message));
				}
				return result;
			}
		} // public bool CalendarResyncIsRequested ( folderId )


		/// <summary>
		/// Sets or clears the request for full calendar resynchronization
		/// </summary>
		public void CalendarResyncSetResyncRequested(string folderId, bool resyncRequested)
		{
			lock (m_locker)
			{
				try
				{
					// Stores 1 or 0 for the flag on the folder matched by folder_id.
					ExecuteNonQueryCommand(string.Format(@"UPDATE folders SET resync_requested={1} WHERE folder_id='{0}'", folderId, resyncRequested ? "1" : "0"));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to set isAdministered in calendar resync {0}", e.Message));
				}
			}
		} // public void CalendarResyncSetResyncRequested ( folderId, resyncRequested )


		/// <summary>
		/// Returns true if calendar resynchronization is done
		/// </summary>
		public bool CalendarResyncIsAdministered(string folderId)
		{
			lock (m_locker)
			{
				bool result = false;
				try
				{
					// Same pattern as CalendarResyncIsRequested, reading is_administered instead.
					object administered = ExecuteSingleQuery(string.Format(@"SELECT is_administered FROM folders WHERE folder_id='{0}'", folderId));
					result = (long)administered == 1;
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get status of calendar resync", e.Message));
				}
				return result;
			}
		} // public bool CalendarResyncIsAdministered ( folderId )


		/// <summary>
		/// Sets whether the calendar resynchronization is done
		/// </summary>
		public void CalendarResyncSetAdministered(string folderId, bool isAdministered)
		{
			lock (m_locker)
			{
				try
				{
					ExecuteNonQueryCommand(string.Format(@"UPDATE folders SET is_administered={1} WHERE folder_id='{0}'", folderId, isAdministered ? "1" : "0"));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to set isAdministered in calendar resync {0}", e.Message));
				}
			}
		} // public void CalendarResyncSetAdministered ( folderId, administered )

		#endregion
		#endregion
		#region Get Helpers
		/// <summary>
		/// Convert a list of strings that are EntryID conditions to single list of strings connected
		/// by OR logical element, note that maximal size of strings is limited
		/// </summary>
		public static List<string> ListConditionOLEntryId(List<string> list, int max)
		{
			List<string> elements = new List<string>();
			foreach (var item in list)
			{
				// Builds EntryID tests for callers outside this class and chunks them with the
				// given limit instead of the class-wide one.
				elements.Add(string.Format(" (EntryID='{0}') ", item));
			}
			return ListConditionOr(elements, max);
		} // public static List<string> ListConditionOLEntryId ( list, max )


		/// <summary>
		/// Is item changed in db
		/// </summary>
		/// <param name="entryId"></param>
		/// <param name="tag"></param>
		/// <param name="hash"></param>
		/// <returns></returns>
		public bool IsItemChanged(string entryId, long tag, string hash)
		{
			long dbTag = 0;
			string dbHash = string.Empty;
			string command = string.Format("select flags, tags_hash from items where (entryid='{0}')", entryId);
			// Only flags and tags_hash are needed, so the buffer holds two values. With several
			// matching rows, the last one wins.
			foreach (object[] result in ExecuteQuery(command, 2))
			{
				dbTag = long.Parse(result[0].ToString());
				dbHash = result[1].ToString();
			}
			// With no stored row, dbTag stays 0 and dbHash stays "". So tag 0 with hash "" reports
			// no change, while tag 5 reports a change.
			return dbTag != tag || dbHash != hash;
		}
		#endregion
		#region varies methods

		/// <summary>
		/// Clear tabs before new synchro with new mailbox 
		/// </summary>
		/// <returns></returns>
		public bool ClearTabsBeforeNewMailbox(string oldPstPath)
		{
			try
			{
				// Wipes the per-mailbox tables in one pass, but the version journal, settings,
				// provisions and views survive.
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM ignorelist"));
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM slowsyncplanning"));
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM readreceipts"));
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM items"));
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM itemevents"));
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM ignorelist"));
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM folders"));
				// Adds journal entries that ask for folder views to be saved and name the old
				// store file to delete; both go through plain inserts.
				ValueInVersiojournal("savefoldersviews", "1");
				if (!String.IsNullOrEmpty(oldPstPath))
					ValueInVersiojournal("psttodelete", oldPstPath.Replace('\\', '/'));
			}
			catch
			{
				return false;
			}
			return true;
		} // public bool ClearTabsBeforeNewMailbox ()

		/// <summary>
		/// Insert key and value to versionjournal
		/// </summary>
		public bool ValueInVersiojournal(string key, string value)
		{
			try
			{
				// Always inserts, so calling twice with one key leaves two rows. Backslashes are
				// stored as forward slashes, e.g. "C:\x\y.pst" is stored as "C:/x/y.pst". A null
				// value throws inside the try and returns false.
				ExecuteNonQueryCommand(string.Format(@"INSERT INTO versionjournal (key, value) VALUES ('{0}', '{1}')", key, value.Replace('\\', '/')));
			}
			catch
			{
				return false;
			}
			return true;
		} // public bool ValueInVersiojournal ()


		/// <summary>
		/// Get value of row from versionjournal
		/// </summary>
		public bool ValueFromVersiojournal(string key, out string value)
		{
			value = string.Empty;
			try
			{
				// Reads the first matching row and turns forward slashes back into backslashes. A
				// missing key gives a null value and still returns true.
				value = ExecuteSingleQuery(string.Format(@"SELECT value FROM versionjournal WHERE key='{0}'", key)) as string;
				value = value?.Replace('/', '\\');
			}
			catch
			{
				return false;
			}
			return true;
		} // public bool ValueFromVersiojournal ()


		/// <summary>
		/// Remove row with given key from versionjournal
		/// </summary>
		/// <param name="key"></param>
		/// <returns></returns>
		public bool RemoveRowFromVersionjournal(string key)
		{
			try
			{
				// Removes every row with this key, including duplicates left by
				// ValueInVersiojournal.
				ExecuteNonQueryCommand(string.Format(@"DELETE FROM versionjournal WHERE key = '{0}'", key));
			}
			catch
			{
				return false;
			}
			return true;
		} // public bool RemoveRowFromVersionjournal (string key)
		#endregion
		#region meetings methods

		/// <summary>
		///  Add entry id into meetings map
		/// </summary>
		/// <param name="folderEntryId"></param>
		/// <param name="entryId"></param>
		/// <param name="globalAppointmentId"></param>
		/// <returns></returns>
		public bool AddMeeting(string folderEntryId, string entryId, string globalAppointmentId)
		{
			bool result = false;
			// Maps a global appointment id to its entry id and folder with a plain insert, so
			// repeated calls add duplicate rows.
			string command = string.Format("insert into meetings (folderentryid,entryid,globalAppointmentId) values('{0}','{1}','{2}')",
				folderEntryId,
				entryId,
				globalAppointmentId
			);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool AddMeeting ( folderEntryId, entryId, globalAppointmentId )

		/// <summary>
		///  Get Entry Id of meeting with given global appointment id
		/// </summary>
		/// <param name="globalAppointmentId"></param>
		/// <returns></returns>
		public string MeetingEntryId(string globalAppointmentId)
		{
			string command = string.Format(@"SELECT entryId FROM meetings WHERE globalAppointmentId='{0}'", globalAppointmentId);
			// Returns the entry id of the first matching row, or null when the id is unknown.
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				return row[0] as string;
			} // foreach
			return null;
		} // public string MeetingEntryId ( globalAppointmentId )


		/// <summary>
		///  Remove meeting from meetings
		/// </summary>
		/// <param name="globalAppointmentId"></param>
		/// <returns></returns>
		public bool MeetingRemove(string globalAppointmentId)
		{
			string sQuery = string.Format(@"DELETE FROM meetings WHERE globalAppointmentId = '{0}'", globalAppointmentId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // public bool MeetingRemove ( globalAppointmentId )
		#endregion
		#region events mapping table

		/// <summary>
		///  Delete events of given folder up to given event id
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="maxEvnId"></param>
		/// <returns></returns>
		public bool ClearFolderEvents(Folder folder, long maxEvnId)
		{
			bool result = false;
			// Deletes events of the folder up to and including the given id, normally the
			// maxEventId returned by GetFolderEvents, so events that arrived later are kept.
			string command = string.Format("delete from itemevents where (folderentryid='{0}') and (eventid<={1})", folder.OutlookId, maxEvnId);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool ClearFolderEvents ( folder, maxEvnId )


		/// <summary>
		///  Add folder event
		/// </summary>
		/// <returns></returns>
		public bool AddFolderEvent(string folderEntryId, string itemEntryId, string otherEntryId, int evnType)
		{
			bool result = false;
			// eventid is the autoincrement key, so insertion order gives event order.
			string command = string.Format("insert into itemevents (folderentryid,itementryid,otherentryid,eventtype) " +
				"values('{0}','{1}','{2}',{3})", folderEntryId, itemEntryId, otherEntryId, evnType);
			try
			{
				ExecuteNonQueryCommand(command);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return result;
		} // public bool AddFolderEvent ( folderEntryId, itemEntryId, otherEntryId, evnType )


		/// <summary>
		///  Get events list
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="addHash"></param>
		/// <param name="changeHash"></param>
		/// <param name="deleteHash"></param>
		/// <param name="copiedInHash"></param>
		/// <param name="movedInHash"></param>
		/// <param name="movedOutHash"></param>
		/// <param name="maxEventId"></param>
		/// <returns></returns>
		public bool GetFolderEvents(
			Folder folder,
			Dictionary<string, bool> addHash,
			Dictionary<string, bool> changeHash,
			Dictionary<string, bool> deleteHash,
			Dictionary<string, bool> copiedInHash,
			Dictionary<string, string> movedInHash,
			Dictionary<string, string> movedOutHash,
			out long maxEventId)
		{
			// Merges the folder's events, in id order, into the caller's sets so that a later
			// event overrides an earlier one for the same item. Events for entries whose ignore
			// counter is above 2 are left out by the subquery.
			maxEventId = 0;

			//processes events
			string command = string.Format("select eventid,itementryid,otherentryid,eventtype from itemevents where folderentryid='{0}' and itementryid not in (select itementryid from ignorelist where folderentryid='{0}' and itementryid != '' and counter > 2) order by eventid", folder.OutlookId);


			// maxEventId ends as the largest id seen, or 0 when there were no events.
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				long dbEventId = (long)result[0];
				string itemEntryId = result[1] as string;
				string otherEntryId = result[2] as string;
				// The type is stored as an integer and read back as a long, so it is narrowed to
				// int before the enum cast.
				EventType evnType = (EventType)(int)(long)result[3];
				//update last eventid
				if (dbEventId > maxEventId)
				{
					maxEventId = dbEventId;
				}
				switch (evnType)
				{
					//setDeleted takes over:
					case EventType.StoreItemRemoved:
						// A removal overrides everything seen before. For example Added(A)
						// followed by Removed(A) leaves A only in deleteHash.
						addHash.Remove(itemEntryId);
						changeHash.Remove(itemEntryId);
						copiedInHash.Remove(itemEntryId);
						movedInHash.Remove(itemEntryId);
						movedOutHash.Remove(itemEntryId);
						if (!deleteHash.ContainsKey(itemEntryId))
						{
							deleteHash.Add(itemEntryId, true);
						}
						break;
					case EventType.StoreItemMovedOut:
						// A move out drops earlier add, change, copy and move-in records and keeps
						// the destination id from the first move out.
						addHash.Remove(itemEntryId);
						changeHash.Remove(itemEntryId);
						copiedInHash.Remove(itemEntryId);
						movedInHash.Remove(itemEntryId);
						if (!movedOutHash.ContainsKey(itemEntryId))
						{
							movedOutHash.Add(itemEntryId, otherEntryId);
						}
						break;
					case EventType.StoreItemMovedIn:
						// A moved-in item is treated as an addition unless it is already pending
						// as added or copied in; empty ids are ignored.
						if (addHash.ContainsKey(itemEntryId))
						{
						}
						else if (copiedInHash.ContainsKey(itemEntryId))
						{
						}
						else if (!addHash.ContainsKey(itemEntryId) && !String.IsNullOrEmpty(itemEntryId))
						{ addHash.Add(itemEntryId, true); }
						break;
					case EventType.StoreItemChanged:
						// A change is recorded only when the item is not already pending as added,
						// copied in or moved in, since those already fetch the whole item.
						// Added(A) then Changed(A) leaves A only in addHash.
						if (addHash.ContainsKey(itemEntryId))
						{
						}
						else if (copiedInHash.ContainsKey(itemEntryId))
						{
						}
						else if (movedInHash.ContainsKey(itemEntryId))
						{
						}
						else if (!changeHash.ContainsKey(itemEntryId))
						{ changeHash.Add(itemEntryId, true); }
						break;
					case EventType.StoreItemAdded: //new item to download
						// Empty entry ids are not added.
						if (!addHash.ContainsKey(itemEntryId) && !string.IsNullOrEmpty(itemEntryId)) { addHash.Add(itemEntryId, true); }
						break;
					case EventType.StoreItemCopiedIn:
						// Copied-in entries already pending as additions stay additions.
						if (addHash.ContainsKey(itemEntryId))
						{
						}
						else if (!copiedInHash.ContainsKey(itemEntryId))
						{ copiedInHash.Add(itemEntryId, true); }
						break;
				} // switch
			} // foreach
			Logger.Instance.WriteLog("query processing finished");

			return true;
		} // public bool GetFolderEvents ( folder, addHash, changeHash, deleteHash, copiedInHash, movedInHash, movedOutHash, maxEventId )


		/// <summary>
		///  get deleted events
		/// </summary>
		/// <param name="reallyDeleted"></param>
		/// <returns></returns>
		public bool GetDeletedEvents(Dictionary<string, bool> reallyDeleted)
		{
			// Looks at every folder's move and remove events in id order to find items that truly
			// left the store.
			string command = string.Format("select eventid,itementryid,eventtype from itemevents where ((eventtype={0})Or(eventtype={1}) or(eventtype={2}))  order by eventid", (int)EventType.StoreItemMovedIn, (int)EventType.StoreItemRemoved, (int)EventType.StoreItemMovedOut);
			Dictionary<string, bool> deleteHash = new Dictionary<string, bool>();
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				long dbEventId = (long)result[0];
				string itemEntryId = result[1] as string;
				EventType evnType = (EventType)(int)(long)result[2];
				switch (evnType)
				{
					// A move out marks the item as possibly deleted. A second move out of the same
					// id throws on Add and is logged.
					case EventType.StoreItemMovedOut:
						try
						{
							deleteHash.Add(itemEntryId, true);
						}
						catch (Exception e)
						{
							DoLog(LogLevel.Error, e.Message);
						}
						break;
					case EventType.StoreItemMovedIn:
						// A later move in cancels the mark. MovedOut(X) then MovedIn(X) leaves X
						// out of the result.
						if (deleteHash.ContainsKey(itemEntryId))
						{ deleteHash.Remove(itemEntryId); }
						break;
					case EventType.StoreItemRemoved:
						// A removal is final and goes straight into the caller's set; duplicates
						// are logged and skipped.
						deleteHash.Remove(itemEntryId);
						try
						{
							reallyDeleted.Add(itemEntryId, true);
						}
						catch (Exception e)
						{
							DoLog(LogLevel.Error, e.Message);
						}
						break;
				}
			} // foreach
			// Whatever moved out and never came back in is also reported as deleted. MovedOut(Y)
			// with no MovedIn(Y) puts Y in reallyDeleted.
			foreach (KeyValuePair<string, bool> kvp in deleteHash)
			{
				try
				{
					reallyDeleted.Add(kvp.Key, true);
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
				}
			}

			return true;
		} // public bool GetDeletedEvents ( reallyDeleted )

		/// <summary>
		///  Delete item events for given folder
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		private bool DeleteItemEvents(Folder folder)
		{
			// Called by EmptyFolder; the error is logged and reported through the result.
			string sQuery = string.Format(@"DELETE FROM itemevents WHERE folderentryid = '{0}'", folder.OutlookId);
			try
			{
				ExecuteNonQueryCommand(sQuery);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
			return true;
		} // private bool DeleteItemEvents ( folder )
		#endregion
		#region provisions

		/// <summary>
		/// Add specified provisions into db
		/// </summary>
		/// <param name="provisions"></param>
		public void AddProvisionedSettings(List<Provision> provisions)
		{
			lock (Locker)
			{
				// Wraps every provision write in one transaction; AddProvisionedSetting takes the
				// same lock again, which is allowed.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (Provision provision in provisions)
					{
						AddProvisionedSetting(provision);
					} // foreach
					m_dbConnTransaction.Commit();
				} // using
			}
		} // public void AddProvisionedSettings ( provisions )


		/// <summary>
		///  Return list of provisioned objects
		/// </summary>
		/// <returns></returns>
		public List<Provision> LoadProvisions()
		{
			List<Provision> provisions = new List<Provision>();
			lock (Locker)
			{
				// The buffer holds four values because provisions rows have name, value, timestamp
				// and mode.
				foreach (object[] row in ExecuteQuery("select * from provisions", 4))
				{
					// A row with any empty field maps to null, so the list can contain null
					// entries.
					provisions.Add(SetProvisionFromRow(row));
				}
			}
			return provisions;
		} // public List <Provision> LoadProvisions ()


		/// <summary>
		///  Remove all provisions from db
		/// </summary>
		public void ClearProvisions()
		{
			lock (Locker)
			{
				this.ExecuteNonQueryCommand("delete from provisions");
			}
		} // public void ClearProvisions ()


		/// <summary>
		///  Return structure that matches given name
		/// </summary>
		/// <param name="name"></param>
		/// <returns></returns>
		public Provision GetProvisionedSetting(string name)
		{
			Provision provision = null;
			lock (Locker)
			{
				string command = string.Format("select * from provisions where (name='{0}')", name);
				// When no row matches, this returns an array of nulls and the mapping below
				// returns null.
				object[] data = ExecuteSingleLineQuery(command);
				provision = SetProvisionFromRow(data);
			}
			return provision;
		} // public Provision GetProvisionedSetting ( name )


		/// <summary>
		///  Add specified provision into db
		/// </summary>
		/// <param name="provision"></param>
		public void AddProvisionedSetting(Provision provision)
		{
			lock (Locker)
			{
				object result;
				string sQuery;
				// Writes an UPDATE when the name already exists and an INSERT otherwise, so each
				// name keeps one row.
				if ((result = this.ExecuteSingleQuery(string.Format(@"SELECT * FROM provisions WHERE name='{0}'", provision.Name))) != null)
				{
					sQuery = string.Format("UPDATE provisions SET timestamp=@timestamp,mode=@mode,value=@value WHERE name='{0}'", provision.Name);
				}
				else
				{
					sQuery = string.Format("INSERT INTO provisions (name, value, timestamp, mode) VALUES ('{0}', @value, @timestamp, @mode)", provision.Name);
				}
				using (SQLiteCommand cmd = m_connection.CreateCommand())
				{
					cmd.CommandText = sQuery;
					// Value, timestamp and mode are URL-encoded before being stored and decoded
					// again in SetProvisionFromRow. The name is stored as given but still passed
					// through URLDecode on read.
					cmd.Parameters.Add(new SQLiteParameter(@"@value", Conversions.URLEncode(provision.Value)));
					cmd.Parameters.Add(new SQLiteParameter(@"@timestamp", Conversions.URLEncode(provision.Timestamp)));
					cmd.Parameters.Add(new SQLiteParameter(@"@mode", Conversions.URLEncode(provision.Mode)));
					try
					{
						cmd.ExecuteNonQuery();
					}
					catch (Exception e)
					{
						DoLog(LogLevel.Error, e.Message);
					}
				}
			}
		} // public void AddProvisionedSetting ( provision )
		private Provision SetProvisionFromRow(object[] row)
		{
			Provision provision = null;
			// Reads columns 0 to 3. A null row, as well as any row with a missing or empty field,
			// yields null.
			if (row != null && row.Length >= 3)
			{
				string name = row[0] as string;
				string value = row[1] as string;
				string timestamp = row[2] as string;
				string mode = row[3] as string;
				if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(timestamp) && !string.IsNullOrEmpty(mode))
				{
					provision = new Provision(Conversions.URLDecode(name), Conversions.URLDecode(value), Conversions.URLDecode(timestamp), Conversions.URLDecode(mode));
				} // if
			}
			return provision;
		} // private Provision SetProvisionFromRow ( row )
		#endregion
		#region read receipts

		/// <summary>
		/// Add a read receipt request into the queue
		/// </summary>
		public void AddReadReceipt(ReadReceipt readReceipt)
		{
			lock (m_locker)
			{
				try
				{
					// Each text field is stored as Base64 of its UTF-16 bytes, e.g. "A" becomes
					// bytes 41 00 and then "QQA=". A null field makes GetBytes throw, and the
					// receipt is logged and not stored.
					ExecuteNonQueryCommand(string.Format(@"INSERT INTO readreceipts (sender, recipient, emailsubject, subject, text, entryid) " +
						@"VALUES ('{0}', '{1}', '{2}', '{3}', '{4}', '{5}')",
						Convert.ToBase64String(Encoding.Unicode.GetBytes(readReceipt.Sender)),
						Convert.ToBase64String(Encoding.Unicode.GetBytes(readReceipt.Recipient)),
						Convert.ToBase64String(Encoding.Unicode.GetBytes(readReceipt.EmailSubject)),
						Convert.ToBase64String(Encoding.Unicode.GetBytes(readReceipt.Subject)),
						Convert.ToBase64String(Encoding.Unicode.GetBytes(readReceipt.Text)),
						readReceipt.EntryId));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to add a read receipt {0}", e.Message));
				}
			}
		} // public void AddReadReceipt ( readReceipt )


		/// <summary>
		/// Returns list of all items in the current queue
		/// </summary>
		public List<ReadReceipt> PendingReadReceipts()
		{
			lock (m_locker)
			{
				List<ReadReceipt> readReceipts = new List<ReadReceipt>();
				try
				{
					// Decodes rows in the same order; one undecodable row ends the loop, and the
					// receipts read so far are returned.
					foreach (object[] result in ExecuteQuery(@"select * from readreceipts", 100))
					{
						ReadReceipt request = new ReadReceipt(
							Encoding.Unicode.GetString(Convert.FromBase64String(result[0] as string)),
							Encoding.Unicode.GetString(Convert.FromBase64String(result[1] as string)),
							Encoding.Unicode.GetString(Convert.FromBase64String(result[2] as string)),
							Encoding.Unicode.GetString(Convert.FromBase64String(result[3] as string)),
							Encoding.Unicode.GetString(Convert.FromBase64String(result[4] as string)),
							(result[5] as string));
						readReceipts.Add(request);
					}
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get pending read receipts {0}", e.Message));
				}
				return readReceipts;
			}
		} // public List<ReadReceipt> PendingReadReceipts ()


		/// <summary>
		/// Attempts to remove a read receipt from the queue
		/// </summary>
		public void RemoveReadReceipt(ReadReceipt readReceipt)
		{
			lock (m_locker)
			{
				try
				{
					// Deletes every queued receipt with this entry id.
					ExecuteNonQueryCommand(string.Format(@"DELETE FROM readreceipts WHERE entryid='{0}'", readReceipt.EntryId));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to remove read receipt from queue {0}", e.Message));
				}
			}
		} // public void RemoveReadReceipt()


		/// <summary>
		/// Determines whether a read receipt was already sent
		/// </summary>
		public bool ReadReceiptSolved(string itemEntryId)
		{
			lock (m_locker)
			{
				bool result = false;
				string command = string.Format("select readreceipt from items where (entryid='{0}')", itemEntryId);
				try
				{
					// Reads the item's readreceipt column; a missing item gives null, the cast
					// throws, and the answer is false.
					object solved = ExecuteSingleQuery(command);
					result = (long)solved == 1;
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get status of a read receipt {0}", e.Message));
				}
				return result;
			}
		} // public bool ReadReceiptSolved ( itemEntryId )
		/// <summary>
		/// Determines whether the item was initially unread
		/// </summary>
		public bool ItemInitiallyUnread(string itemEntryId)
		{
			lock (m_locker)
			{
				bool result = false;
				string command = string.Format("select unread from items where (entryid='{0}')", itemEntryId);
				try
				{
					// Reads the unread column that AddItem set from IsSeen; a missing item gives
					// false.
					object unbread = ExecuteSingleQuery(command);
					result = (long)unbread == 1;
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get status of a item seen/unseen {0}", e.Message));
				}
				return result;
			}
		} // public bool ItemInitiallyUnread ( itemEntryId )
		/// <summary>
		/// Clears the initial unread status of the item
		/// </summary>
		public void ItemUnreadStatusSolve(string itemEntryId)
		{
			lock (m_locker)
			{
				// Clears unread only while the item's readreceipt is not yet 1; once the receipt
				// is marked solved, the unread value is left as it is.
				if (!ReadReceiptSolved(itemEntryId))
				{
					try
					{
						ExecuteNonQueryCommand(string.Format(@"UPDATE items SET unread=0 WHERE entryid='{0}'", itemEntryId));
					}
					catch (Exception e)
					{
						Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to solve read receipt {0}", e.Message));
					}
				}
			}
		} // public void ItemUnreadStatusSolve ( itemEntryId )
		/// <summary>
		/// Sets read receipt as solved
		/// </summary>
		public void ReadReceiptSolve(string itemEntryId)
		{
			lock (m_locker)
			{
				// Marks the receipt as solved once, so repeated calls issue no further update.
				if (!ReadReceiptSolved(itemEntryId))
				{
					try
					{
						ExecuteNonQueryCommand(string.Format(@"UPDATE items SET readreceipt=1 WHERE entryid='{0}'", itemEntryId));
					}
					catch (Exception e)
					{
						Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to solve read receipt {0}", e.Message));
					}
				}
			}
		} // public void ReadReceiptSolve ( itemEntryId )
		#endregion
		#region Tables init
		/// <summary>
		/// String constants for the SQLite type names used in column definitions.
		/// </summary>
		public class DbTypes
		{
			public const string Integer = "integer";
			public const string NVarchar = "nvarchar";
		} // public class DbTypes


		/// <summary>
		///  Initialize tables
		/// </summary>
		private void InitializeTables()
		{
			// The column order declared here is the order that "select *" returns, and
			// SetItemFromRow and SetFolderFromRow depend on it. New columns must be appended at
			// the end.
			m_itemsTable = new DbTable(this, "items");
			m_itemsTable.AddColumn(new DbColumn("itemid", "integer", false, true, true));
			m_itemsTable.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			m_itemsTable.AddColumn(new DbColumn("uid", "integer", true, false, false));
			m_itemsTable.AddColumn(new DbColumn("gwid", "nvarchar", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("modseq", "integer", true, false, false));
			m_itemsTable.AddColumn(new DbColumn("lastmodificationtime", "integer", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("size", "integer", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("downloaded", "integer", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("flags", "integer", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("instancekey", "nvarchar", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("contenthash", "nvarchar", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("localcommit", "integer", true, false, false,"0"));
			m_itemsTable.AddColumn(new DbColumn("remotecommit", "integer", true, false, false,"0"));
			m_itemsTable.AddColumn(new DbColumn("specialattributes", "nvarchar", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("contentsize", "integer", true, false, false, "0"));
			m_itemsTable.AddColumn(new DbColumn("readreceipt", "integer", false, false, false,"0"));
			m_itemsTable.AddColumn(new DbColumn("unread", "integer", false, false, false, "0"));
			m_itemsTable.AddColumn(new DbColumn("permissions", "integer", false, false, false, "0"));
			m_itemsTable.AddColumn(new DbColumn("tags_hash", "nvarchar", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("user_is_creator", "integer", false, false, false));
			m_itemsTable.AddColumn(new DbColumn("submittime", "integer", false, false, false));

			// Indexes cover the lookups used above: entry id, folder with entry id, folder with
			// uid, uid, gwid and localcommit.
			m_itemsTable.AddIndex("entryid");
			m_itemsTable.AddIndex("folderentryid,entryid");
			m_itemsTable.AddIndex("folderentryid,uid");
			m_itemsTable.AddIndex("uid");
			m_itemsTable.AddIndex("gwid");
			m_itemsTable.AddIndex("localcommit");

			// Row indexes 0 to 24 in SetFolderFromRow follow this order.
			m_foldersTable = new DbTable(this, "folders");
			m_foldersTable.AddColumn(new DbColumn("folder_id", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("parent_id", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("outlook_id", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("outlook_parent_id", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("full_path", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("name", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("owner", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("type", "int", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("is_default", "int", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("share", "integer", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("rights", "integer", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("uidvalidity", "integer", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("highestmodseq", "integer", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("lastsynctime", "integer", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("autosync", "int", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("syncallsubfolders", "int", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("specialflags", "int", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("outlook_full_path", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("outlook_name", "nvarchar", false, false, false));
			m_foldersTable.AddColumn(new DbColumn("ab_status", "int", true, false, false, "0"));
			m_foldersTable.AddColumn(new DbColumn("link_folder", "int", true, false, false, "0"));
			m_foldersTable.AddColumn(new DbColumn("gal_folder", "int", true, false, false, "0"));
			m_foldersTable.AddColumn(new DbColumn("is_administered", "integer", false, false, false, "0"));
			m_foldersTable.AddColumn(new DbColumn("resync_requested", "integer", false, false, false, "0"));
			m_foldersTable.AddColumn(new DbColumn("noselect_folder", "int", true, false, false, "0"));

			m_categoriesTable = new DbTable(this, "categories");
			m_categoriesTable.AddColumn(new DbColumn("name", "nvarchar", false, false, false));
			m_categoriesTable.AddColumn(new DbColumn("server_color", "nvarchar", false, false, false));
			m_categoriesTable.AddColumn(new DbColumn("outlook_color", "nvarchar", false, false, false));

			m_settingsTable = new DbTable(this, "settings");
			m_settingsTable.AddColumn(new DbColumn("setting", "nvarchar", false, false, false));
			m_settingsTable.AddColumn(new DbColumn("value", "nvarchar", false, false, false));

			// eventid is declared like itemid, as the key whose order GetFolderEvents relies on.
			m_itemeventsTable = new DbTable(this, "itemevents");
			m_itemeventsTable.AddColumn(new DbColumn("eventid", "INTEGER", false, true, true));
			m_itemeventsTable.AddColumn(new DbColumn("folderentryid", "nvarchar", false, false, false));
			m_itemeventsTable.AddColumn(new DbColumn("itementryid", "nvarchar", false, false, false));
			m_itemeventsTable.AddColumn(new DbColumn("otherentryid", "nvarchar", false, false, false));
			m_itemeventsTable.AddColumn(new DbColumn("eventtype", "integer", true, false, false, "0"));

			m_itemeventsTable.AddIndex("folderentryid");
			m_itemeventsTable.AddIndex("itementryid");
			m_itemeventsTable.AddIndex("eventid");

			// Rows here are counted by AddIgnoredEntry; an entry is treated as ignored once its
			// counter is above 2.
			m_ignorelistTable = new DbTable(this, "ignorelist");
			m_ignorelistTable.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			m_ignorelistTable.AddColumn(new DbColumn("uid", "integer", true, false, false));
			m_ignorelistTable.AddColumn(new DbColumn("counter", "integer", true, false, false));
			m_ignorelistTable.AddColumn(new DbColumn("itementryid", "nvarchar", false, false, false));
			m_ignorelistTable.AddColumn(new DbColumn("reason", "integer", true, false, false, "0"));

			m_ignorelistTable.AddIndex("folderentryid,uid,itementryid");

			// All six fields are written Base64-encoded by AddReadReceipt, except entryid.
			m_readReceipts = new DbTable(this, "readreceipts");
			m_readReceipts.AddColumn(new DbColumn("sender", "nvarchar", true, false, false));
			m_readReceipts.AddColumn(new DbColumn("recipient", "nvarchar", true, false, false));
			m_readReceipts.AddColumn(new DbColumn("emailsubject", "nvarchar", true, false, false));
			m_readReceipts.AddColumn(new DbColumn("subject", "nvarchar", true, false, false));
			m_readReceipts.AddColumn(new DbColumn("text", "nvarchar", true, false, false));
			m_readReceipts.AddColumn(new DbColumn("entryid", "nvarchar", true, false, false));

			// Holds key/value pairs such as version, savefoldersviews and psttodelete.
			m_versionTable = new DbTable(this, "versionjournal");
			m_versionTable.AddColumn(new DbColumn("key", "nvarchar", false, false, false));
			m_versionTable.AddColumn(new DbColumn("value", "nvarchar", false, false, false));

			m_slowSyncPlanning = new DbTable(this, "slowsyncplanning");
			m_slowSyncPlanning.AddColumn(new DbColumn("planned", "integer", false, false, false, "0"));
			m_slowSyncPlanning.AddColumn(new DbColumn("lastdate", "nvarchar", false, false, false));
			m_slowSyncPlanning.AddColumn(new DbColumn("lasterror", "integer", false, false, false, "0"));
			m_slowSyncPlanning.AddColumn(new DbColumn("folderid", "nvarchar", false, false, false));

			m_provisions = new DbTable(this, "provisions");
			m_provisions.AddColumn(new DbColumn("name", "nvarchar", false, false, false));
			m_provisions.AddColumn(new DbColumn("value", "nvarchar", false, false, false));
			m_provisions.AddColumn(new DbColumn("timestamp", "nvarchar", false, false, false));
			m_provisions.AddColumn(new DbColumn("mode", "nvarchar", false, false, false));

			// id_view is the key that folderview rows point to.
			m_views = new DbTable(this, "views");
			m_views.AddColumn(new DbColumn("id_view", "integer", false, true, true));
			m_views.AddColumn(new DbColumn("title", "nvarchar", false, false, false));
			m_views.AddColumn(new DbColumn("view_type", "integer", false, false, false, "0"));
			m_views.AddColumn(new DbColumn("item_type", "integer", false, false, false, "0"));
			m_views.AddColumn(new DbColumn("full_path", "nvarchar", false, false, false));
			m_views.AddColumn(new DbColumn("save_options", "integer", false, false, false, "2"));
			m_views.AddColumn(new DbColumn("xml", "nvarchar", false, false, false));

			// Links an Outlook folder path to a stored view and a favorite flag.
			m_folderview = new DbTable(this, "folderview");
			m_folderview.AddColumn(new DbColumn("full_path", "nvarchar", false, false, false));
			m_folderview.AddColumn(new DbColumn("id_view", "integer", false, false, false, "0"));
			m_folderview.AddColumn(new DbColumn("favorite", "integer", false, false, false, "0"));

			// Written by AddMeeting and queried by global appointment id.
			m_meetings = new DbTable(this, "meetings");
			m_meetings.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
			m_meetings.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			m_meetings.AddColumn(new DbColumn("globalappointmentid", "nvarchar", false, false, false));
		} // private void InitializeTables ()


		/// <summary>
		///  Check tables
		/// </summary>
		/// <returns></returns>
		private bool CheckTables()
		{
			bool result;
			// Checks the tables in a fixed order and stops at the first failure, so later tables
			// are not checked once one fails.
			result = m_foldersTable.Check();
			if (result) result = m_itemsTable.Check();
			if (result) result = m_categoriesTable.Check();
			if (result) result = m_settingsTable.Check();
			if (result) result = m_itemeventsTable.Check();
			if (result) result = m_ignorelistTable.Check();
			if (result) result = m_readReceipts.Check();
			if (result) result = m_versionTable.Check();
			if (result) result = m_slowSyncPlanning.Check();
			if (result) result = m_provisions.Check();
			if (result) result = m_views.Check();
			if (result) result = m_folderview.Check();
			if (result) result = m_meetings.Check();
			return result;
		} // private bool CheckTables ()

		#region Conversion

		/// <summary>
		///  Converts old database tables to new scheme, if necessarily
		/// </summary>
		/// <returns></returns>
		public bool ConvertOrUpdateDatabase()
		{
			bool result = true;
			string version = null;
			DoLog(LogLevel.HighPriority, string.Format("Checking database update and conversion"));

			// A file without a version journal is treated as version 0 and goes through the whole
			// chain.
			if (!TableExists("versionjournal"))
			{
				DoLog(LogLevel.HighPriority, string.Format("No versionjournal table found, defaulting version to 0"));
				version = @"0";
			}
			else
			{
				DoLog(LogLevel.HighPriority, string.Format("Attempting to read database version"));
				// A journal with no version key gives null, which falls to the default case and
				// fails the conversion.
				version = GetVersionJournalDbVersion();
				DoLog(LogLevel.HighPriority, string.Format("Database version: {0}", version));
			}

			try
			{
				DoLog(LogLevel.HighPriority, string.Format("Beginning database transaction"));
				// Uses SQL BEGIN/COMMIT/ROLLBACK rather than an SQLiteTransaction, so every step
				// of the chain, including the table renames, is undone together on failure.
				BeginTransaction();

				// Each case upgrades one step and jumps to the next. For example a stored "3" runs
				// UpgradeTablesToVersion3, saves "4", saves "5", runs CheckTables and commits,
				// leaving version "5".
				switch (version)
				{
					case "0":
						DoLog(LogLevel.HighPriority, string.Format("Version 0: converting 0 to 1"));
						// Version 0 first gets a version journal, then the old-style tables, and
						// then the integer-type rebuild.
						result &= CreateVersionJournalTable();
						DoLog(LogLevel.HighPriority, string.Format("Upgrading ancient tables"));
						result &= UpgradeTablesToVersion0();
						if (result)
						{
							DoLog(LogLevel.HighPriority, string.Format("Table versionjournal created"));
							// ConversionIntegerFix stores version "1" on success before the chain
							// continues.
							result &= ConversionIntegerFix();
						}
						else
						{
							DoLog(LogLevel.HighPriority, string.Format("Unable to create table versionjournal"));
						}
						if (result)
						{
							DoLog(LogLevel.HighPriority, string.Format("Continue in conversion chain, jumping to 1 branch"));
						}
						else
						{
							DoLog(LogLevel.HighPriority, string.Format("Conversion failed"));
							break;
						}
						goto case "1";
					// The upgrade to 2 rebuilds the items table and copies its rows; the outcome
					// of saving the new version number is not checked.
					case "1":
						DoLog(LogLevel.HighPriority, string.Format("Version 1: converting 1 to 2"));
						result &= UpgradeTablesToVersion1();
						if (result)
						{
							DoLog(LogLevel.HighPriority, string.Format("Continue in conversion chain, jumping to 2 branch"));
							// Saved inside the open transaction, so a later failure in the chain
							// rolls this back too.
							SaveVersionJournalDbVersion("2");
						}
						else
						{
							DoLog(LogLevel.HighPriority, string.Format("Conversion failed"));
							break;
						}
						goto case "2";
					case "2":
						DoLog(LogLevel.HighPriority, string.Format("Version 2: converting 2 to 3"));
						result &= UpgradeTablesToVersion2();
						if (result)
						{
							DoLog(LogLevel.HighPriority, string.Format("Continue in conversion chain, jumping to 3 branch"));
							SaveVersionJournalDbVersion("3");
						}
						else
						{
							DoLog(LogLevel.HighPriority, string.Format("Conversion failed"));
							break;
						}
						goto case "3";
					case "3":
						DoLog(LogLevel.HighPriority, string.Format("Version 3: converting 3 to 4"));
						result &= UpgradeTablesToVersion3();
						if (result)
						{
							DoLog(LogLevel.HighPriority, string.Format("Continue in conversion chain, jumping to 4 branch"));
							SaveVersionJournalDbVersion("4");
						}
						else
						{
							DoLog(LogLevel.HighPriority, string.Format("Conversion failed"));
							break;
						}
						goto case "4";
					// Version 4 needs no schema work; the value "5" is stored and the chain
					// continues.
					case "4":
						DoLog(LogLevel.HighPriority, string.Format("Version 4: no conversion required"));
						DoLog(LogLevel.HighPriority, string.Format("Conversion chain ended."));
						SaveVersionJournalDbVersion("5");
						goto case "5";
					// The final step checks every table against the current definitions.
					case "5":
						DoLog(LogLevel.HighPriority, string.Format("Version 5: New generation of OutlookSync"));
						result &= CheckTables();
						break;
					// Any unknown version string, null included, fails the conversion and rolls
					// back.
					default:
						DoLog(LogLevel.HighPriority, string.Format("Invalid version detected"));
						result = false;
						break;
				}
			}
			catch (Exception e)
			{
				DoLog(LogLevel.HighPriority, string.Format("Converting database failed: {0}", e.Message));
				result = false;
			}

			// Commits only when every step succeeded; otherwise everything since BEGIN is rolled
			// back.
			if (result)
			{
				DoLog(LogLevel.HighPriority, string.Format("Commit transaction"));
				CommitTransaction();
			}
			else
			{
				DoLog(LogLevel.HighPriority, string.Format("Rollback transaction"));
				RollbackTransaction();
			}
			DoLog(LogLevel.HighPriority, string.Format("Conversion procedure terminating with result: {0}", result));
			return result;
		} // public bool ConvertOrUpdateDatabase ()


		/// <summary>
		/// Upgrade items table to version 4 scheme (adds user_is_creator)
		/// </summary>
		/// <returns></returns>
		private bool UpgradeTablesToVersion3()
		{
			bool result = true;
			// Declares the items layout with user_is_creator added and lets Check bring the stored
			// table into line with it.
			DbTable items = new DbTable(this, "items");
			items.AddColumn(new DbColumn("itemid", "integer", false, true, true));
			items.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			items.AddColumn(new DbColumn("uid", "integer", true, false, false));
			items.AddColumn(new DbColumn("gwid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("modseq", "integer", true, false, false));
			items.AddColumn(new DbColumn("lastmodificationtime", "integer", false, false, false));
			items.AddColumn(new DbColumn("size", "integer", false, false, false));
			items.AddColumn(new DbColumn("downloaded", "integer", false, false, false));
			items.AddColumn(new DbColumn("flags", "integer", false, false, false));
			items.AddColumn(new DbColumn("instancekey", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contenthash", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("localcommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("remotecommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("specialattributes", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contentsize", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("readreceipt", "integer", false, false, false, "0"));
			items.AddColumn(new DbColumn("unread", "integer", false, false, false, "0"));
			items.AddColumn(new DbColumn("permissions", "integer", false, false, false, "0"));
			items.AddColumn(new DbColumn("tags_hash", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("user_is_creator", "integer", false, false, false));

			// The conversion to 4 succeeds only if the table check succeeds.
			result = items.Check();

			return result;
		}


		/// <summary>
		/// Upgrade items table to version 3 scheme (adds tags_hash)
		/// </summary>
		/// <returns></returns>
		private bool UpgradeTablesToVersion2()
		{
			bool result = true;
			// Same approach for the layout with tags_hash added.
			DbTable items = new DbTable(this, "items");
			items.AddColumn(new DbColumn("itemid", "integer", false, true, true));
			items.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			items.AddColumn(new DbColumn("uid", "integer", true, false, false));
			items.AddColumn(new DbColumn("gwid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("modseq", "integer", true, false, false));
			items.AddColumn(new DbColumn("lastmodificationtime", "integer", false, false, false));
			items.AddColumn(new DbColumn("size", "integer", false, false, false));
			items.AddColumn(new DbColumn("downloaded", "integer", false, false, false));
			items.AddColumn(new DbColumn("flags", "integer", false, false, false));
			items.AddColumn(new DbColumn("instancekey", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contenthash", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("localcommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("remotecommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("specialattributes", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contentsize", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("readreceipt", "integer", false, false, false, "0"));
			items.AddColumn(new DbColumn("unread", "integer", false, false, false, "0"));
			items.AddColumn(new DbColumn("permissions", "integer", false, false, false, "0"));
			items.AddColumn(new DbColumn("tags_hash", "nvarchar", false, false, false));

			result = items.Check();

			return result;
		}

		/// <summary>
		/// Upgrade items table to version 2 scheme, rebuilding it and copying the data over
		/// </summary>
		/// <returns></returns>
		private bool UpgradeTablesToVersion1()
		{
			bool result = true;
			string itemsOrigTable = @"items";
			string itemsTempTable = @"itemsTemporary";
			// Moves the existing rows aside under a temporary name before a new items table is
			// created.
			RenameTable(itemsOrigTable, itemsTempTable);
			result &= TableExists(itemsTempTable);
			if (result)
			{
				DbTable items = new DbTable(this, itemsOrigTable);
				items.AddColumn(new DbColumn("itemid", "integer", false, true, true));
				items.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
				items.AddColumn(new DbColumn("uid", "integer", true, false, false));
				items.AddColumn(new DbColumn("gwid", "nvarchar", false, false, false));
				items.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
				items.AddColumn(new DbColumn("modseq", "integer", true, false, false));
				items.AddColumn(new DbColumn("lastmodificationtime", "integer", false, false, false));
				items.AddColumn(new DbColumn("size", "integer", false, false, false));
				items.AddColumn(new DbColumn("downloaded", "integer", false, false, false));
				items.AddColumn(new DbColumn("flags", "integer", false, false, false));
				items.AddColumn(new DbColumn("instancekey", "nvarchar", false, false, false));
				items.AddColumn(new DbColumn("contenthash", "nvarchar", false, false, false));
				items.AddColumn(new DbColumn("localcommit", "integer", true, false, false, "0"));
				items.AddColumn(new DbColumn("remotecommit", "integer", true, false, false, "0"));
				items.AddColumn(new DbColumn("specialattributes", "nvarchar", false, false, false));
				items.AddColumn(new DbColumn("contentsize", "integer", true, false, false, "0"));
				items.AddColumn(new DbColumn("readreceipt", "integer", false, false, false, "0"));
				items.AddColumn(new DbColumn("unread", "integer", false, false, false, "0"));
				items.AddColumn(new DbColumn("permissions", "integer", false, false, false, "0"));

				result &= items.Check();
				if (result)
				{
					StringBuilder particularColumns = new StringBuilder();
					List<DbColumn> columns = items.Columns;
					// Copies every declared column except the last one in the list. With the
					// nineteen columns above, that is all of them but permissions, which then
					// takes its "0" default.
					int count = columns.Count - 1;
					for (int i = 0; i < count; i++)
					{
						particularColumns.Append(columns[i].Name);
						if (i < count - 1)
						{
							particularColumns.Append(@",");
						}
					}
					string particularColumnsString = particularColumns.ToString();
					DoLog(LogLevel.HighPriority, string.Format("Moving particular values: {0}", particularColumnsString));
					// Copies only the named columns, so columns the old table lacks are not read
					// and keep their defaults.
					CopyParticularValuesTables(itemsTempTable, itemsOrigTable, particularColumnsString);
					// The temporary table is dropped only when both tables hold the same number of
					// rows, so a short copy keeps the old data for the rollback.
					result &= TablesAreEqualInCounts(itemsOrigTable, itemsTempTable);
					if (result)
					{
						DropTable(itemsTempTable);
					}
				}
			}

			return result;
		} // private bool UpgradeTablesToVersion1 ()


		/// <summary>
		/// Update descendants of database structure for version 0
		/// </summary>
		/// <returns></returns>
		private bool UpgradeTablesToVersion0()
		{
			bool result = true;
			// Declares the oldest layout, with int64 types, for a file that had no version
			// journal.
			DbTable items = new DbTable(this, "items");
			items.AddColumn(new DbColumn("itemid", "INTEGER", false, true, true));
			items.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			items.AddColumn(new DbColumn("uid", "int64", true, false, false));
			items.AddColumn(new DbColumn("gwid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("modseq", "int64", true, false, false));
			items.AddColumn(new DbColumn("lastmodificationtime", "integer", false, false, false));
			items.AddColumn(new DbColumn("size", "int64", false, false, false));
			items.AddColumn(new DbColumn("downloaded", "integer", false, false, false));
			items.AddColumn(new DbColumn("flags", "int64", false, false, false));
			items.AddColumn(new DbColumn("instancekey", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contenthash", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("localcommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("remotecommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("specialattributes", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contentsize", "int64", true, false, false, "0"));
			items.AddIndex("entryid");
			items.AddIndex("folderentryid,entryid");
			items.AddIndex("folderentryid,uid");
			items.AddIndex("uid");
			items.AddIndex("gwid");
			items.AddIndex("localcommit");
			// The ignore list is checked only after the items table passes.
			result &= items.Check();

			if (result)
			{
				// The ignore list at this stage has only folder, uid and counter.
				DbTable ignorelist = new DbTable(this, "ignorelist");
				ignorelist.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
				ignorelist.AddColumn(new DbColumn("uid", "int64", true, false, false));
				ignorelist.AddColumn(new DbColumn("counter", "int64", true, false, false));
				ignorelist.AddIndex("folderentryid,uid");
				result &= ignorelist.Check();
			}

			return result;
		} // private bool UpgradeTablesToVersion0 ()


		private bool UpgradeTablesToVersion0Corrected()
		{
			bool result = true;
			// Same layout as version 0 but with integer types, used to recreate the tables during
			// the integer rebuild.
			DbTable items = new DbTable(this, "items");
			items.AddColumn(new DbColumn("itemid", "integer", false, true, true));
			items.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
			items.AddColumn(new DbColumn("uid", "integer", true, false, false));
			items.AddColumn(new DbColumn("gwid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("entryid", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("modseq", "integer", true, false, false));
			items.AddColumn(new DbColumn("lastmodificationtime", "integer", false, false, false));
			items.AddColumn(new DbColumn("size", "int", false, false, false));
			items.AddColumn(new DbColumn("downloaded", "integer", false, false, false));
			items.AddColumn(new DbColumn("flags", "integer", false, false, false));
			items.AddColumn(new DbColumn("instancekey", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contenthash", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("localcommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("remotecommit", "integer", true, false, false, "0"));
			items.AddColumn(new DbColumn("specialattributes", "nvarchar", false, false, false));
			items.AddColumn(new DbColumn("contentsize", "integer", true, false, false, "0"));
			items.AddIndex("entryid");
			items.AddIndex("folderentryid,entryid");
			items.AddIndex("folderentryid,uid");
			items.AddIndex("uid");
			items.AddIndex("gwid");
			items.AddIndex("localcommit");
			result &= items.Check();

			if (result)
			{
				DbTable ignorelist = new DbTable(this, "ignorelist");
				ignorelist.AddColumn(new DbColumn("folderentryid", "nvarchar", true, false, false));
				ignorelist.AddColumn(new DbColumn("uid", "integer", true, false, false));
				ignorelist.AddColumn(new DbColumn("counter", "integer", true, false, false));
				ignorelist.AddIndex("folderentryid,uid");
				result &= ignorelist.Check();
			}

			return result;
		} // private bool UpgradeTablesToVersion0Corrected ()


		/// <summary>
		///  Remaking tables in order to correct integer columns type error caused by
		///  implicit underlying SQLite INT type
		/// </summary>
		/// <returns></returns>
		private bool ConversionIntegerFix()
		{
			bool result = true;
			DoLog(LogLevel.HighPriority, string.Format("Converting tables because of the integer fix"));
			try
			{
				string itemsOrig = @"items";
				string itemsTemp = @"itemsIntegerFix";
				string ignoreListsOrig = @"ignorelist";
				string ignoreListsTemp = @"ignorelistIntegerFix";

				//renaming
				if (TableExists(itemsOrig))
				{
					DoLog(LogLevel.HighPriority, string.Format("Renaming table {0} to {1}", itemsOrig, itemsTemp));
					// Renames instead of copying so that the new definitions can be created under
					// the original names.
					RenameTable(itemsOrig, itemsTemp);
				}
				else
				{
					// A missing mandatory table throws, and the catch below turns that into a
					// failed conversion.
					throw new InvalidDataException(string.Format("Mandatory table {0} is missing", itemsOrig));
				}
				if (TableExists(ignoreListsOrig))
				{
					DoLog(LogLevel.HighPriority, string.Format("Renaming table {0} to {1}", ignoreListsOrig, ignoreListsTemp));
					RenameTable(ignoreListsOrig, ignoreListsTemp);
				}
				else
				{
					throw new InvalidDataException(string.Format("Mandatory table {0} is missing", ignoreListsOrig));
				}

				DoLog(LogLevel.HighPriority, string.Format("Verifying success of previous operations"));
				// Continues only when both temporary tables exist and items no longer exists under
				// its old name.
				if (TableExists(itemsTemp) && !TableExists(itemsOrig) && TableExists(ignoreListsTemp) && !TableExists(itemsOrig))
				{
					DoLog(LogLevel.HighPriority, string.Format("Creating tables based on new prescription"));
					result &= UpgradeTablesToVersion0Corrected();

					if (result)
					{
						if (TableExists(ignoreListsOrig) && TableExists(itemsOrig))
						{
							DoLog(LogLevel.HighPriority, string.Format("Copy ignorelist table"));
							// INSERT ... SELECT * copies by position, so the new tables must have
							// the same column count and order as the old ones.
							CopyTables(ignoreListsTemp, ignoreListsOrig);
							DoLog(LogLevel.HighPriority, string.Format("Copy items table"));
							CopyTables(itemsTemp, itemsOrig);
							DoLog(LogLevel.HighPriority, string.Format("Checking equality"));
							// Row counts must match for both tables before the temporary copies
							// are dropped.
							result &= TablesAreEqualInCounts(ignoreListsTemp, ignoreListsOrig);
							result &= TablesAreEqualInCounts(itemsTemp, itemsOrig);
							if (result)
							{
								DoLog(LogLevel.HighPriority, string.Format("Dropping tables"));
								DropTable(ignoreListsTemp);
								DropTable(itemsTemp);
								if (!TableExists(ignoreListsTemp) && !TableExists(itemsTemp))
								{
									DoLog(LogLevel.HighPriority, string.Format("Saving journal database version"));
									// Version "1" is recorded only after the temporary tables are
									// confirmed gone.
									SaveVersionJournalDbVersion("1");
								}
								else
								{
									DoLog(LogLevel.HighPriority, string.Format("Conversion failed because drop of tables failed"));
									result = false;
								}
							}
						}
					}
				}
				else
				{
					DoLog(LogLevel.HighPriority, string.Format("Conversion failed because tables that shall not exist do exist and tables that shall exist do not exist"));
					result = false;
				}
			}
			catch (Exception e)
			{
				DoLog(LogLevel.HighPriority, string.Format("Conversion failed because {0}", e.Message));
				result = false;
			}
			return result;
		} // private bool ConversionIntegerFix ()


		/// <summary>
		///  Start transaction for bundling commands together
		/// </summary>
		private void BeginTransaction()
		{
			// Runs as a plain statement, so the transaction covers every command on this
			// connection until COMMIT or ROLLBACK.
			ExecuteNonQueryCommand(@"BEGIN TRANSACTION");
		} // private void BeginTransaction ()


		/// <summary>
		///  Commit transaction
		/// </summary>
		private void CommitTransaction()
		{
			ExecuteNonQueryCommand("COMMIT");
		} // private void CommitTransaction ()


		/// <summary>
		///  Rollback transaction
		/// </summary>
		private void RollbackTransaction()
		{
			try
			{
				// A failed rollback is only logged, and the caller still receives false.
				ExecuteNonQueryCommand("ROLLBACK");
			}
			catch (Exception e)
			{
				DoLog(LogLevel.HighPriority, string.Format("Rollback failed because: {0}", e.Message));
			}
		} // private void RollbackTransaction ()


		/// <summary>
		///  Drop table
		/// </summary>
		/// <param name="tableName"></param>
		private void DropTable(string tableName)
		{
			DoLog(LogLevel.HighPriority, string.Format("Drop table {0}", tableName));
			// Unlike DeleteTable, this does not check existence first, so a missing table throws.
			ExecuteNonQueryCommand(string.Format("DROP TABLE '{0}'", tableName));
		} // private void DropTable (string tableName)


		/// <summary>
		///  Check equality (in records count) of two tables
		/// </summary>
		/// <param name="tableOne"></param>
		/// <param name="tableTwo"></param>
		/// <returns></returns>
		private bool TablesAreEqualInCounts(string tableOne, string tableTwo)
		{
			DoLog(LogLevel.HighPriority, string.Format("Checking table equality of {0} and {1}", tableOne, tableTwo));
			// Counts both tables, e.g. 120 and 120 gives true, 120 and 119 gives false.
			int onums = Convert.ToInt32(ExecuteSingleQuery(string.Format("SELECT COUNT(*) FROM '{0}'", tableOne)));
			int twums = Convert.ToInt32(ExecuteSingleQuery(string.Format("SELECT COUNT(*) FROM '{0}'", tableTwo)));
			DoLog(LogLevel.HighPriority, string.Format("Found: {0}:{1} and {2}:{3}", tableOne, onums, tableTwo, twums));
			return onums == twums;
		} // private bool TablesAreEqualInCounts (string tableOne, string tableTwo)


		/// <summary>
		///  Rename table
		/// </summary>
		/// <param name="oldname"></param>
		/// <param name="newname"></param>
		private void RenameTable(string oldname, string newname)
		{
			DoLog(LogLevel.HighPriority, string.Format("Rename table {0} to {1}", oldname, newname));
			// Uses ALTER TABLE RENAME; indexes move with the renamed table.
			ExecuteNonQueryCommand(string.Format("ALTER TABLE '{0}' RENAME TO '{1}'", oldname, newname));
		} // private void RenameTable (string oldname,string newname)


		/// <summary>
		///  Copy tables
		/// </summary>
		/// <param name="sourceTable"></param>
		/// <param name="targetTable"></param>
		private void CopyTables(string sourceTable, string targetTable)
		{
			DoLog(LogLevel.HighPriority, string.Format("Copy table {0} to {1}", sourceTable, targetTable));
			// Source and target are swapped in the format arguments to match the placeholders:
			// rows go from the source table into the target table.
			ExecuteNonQueryCommand(string.Format("INSERT INTO '{0}' SELECT * FROM '{1}'", targetTable, sourceTable));
		} // private void CopyTables (string sourceTable,string targetTable)


		/// <summary>
		///  Copy given columns of tables
		/// </summary>
		/// <param name="sourceTable"></param>
		/// <param name="targetTable"></param>
		/// <param name="particularValues"></param>
		private void CopyParticularValuesTables(string sourceTable, string targetTable, string particularValues)
		{
			DoLog(LogLevel.HighPriority, string.Format("Copy table {0} to {1}", sourceTable, targetTable));
			// The same column list is used for both the INSERT target and the SELECT, so names
			// must exist in both tables.
			ExecuteNonQueryCommand(string.Format("INSERT INTO '{0}' ({2}) SELECT {2} FROM '{1}'", targetTable, sourceTable, particularValues));
		} // private void CopyParticularValuesTables (string sourceTable,string targetTable, string particularValues)


		/// <summary>
		///  Create new version journal table
		/// </summary>
		/// <returns></returns>
		private bool CreateVersionJournalTable()
		{
			DoLog(LogLevel.HighPriority, string.Format("Creating version journal table."));
			// Replaces the m_versionTable definition with a fresh one and creates the table
			// through Check.
			m_versionTable = new DbTable(this, "versionjournal");
			m_versionTable.AddColumn(new DbColumn("key", "nvarchar", false, false, false));
			m_versionTable.AddColumn(new DbColumn("value", "nvarchar", false, false, false));
			return m_versionTable.Check();
		} // private bool CreateVersionJournalTable ()

		/// <summary>
		///  Get version journal database version
		/// </summary>
		/// <returns></returns>
		public string GetVersionJournalDbVersion()
		{
			string version = null;
			try
			{
				// Returns null when the journal table is missing or the query fails.
				if (TableExists("versionjournal"))
				{
					version = ExecuteSingleQuery(@"SELECT value FROM versionjournal WHERE key='version'") as string;
				}
			}
			catch (Exception e)
			{
				DoLog(LogLevel.HighPriority, string.Format("Getting version failed, because: {0}", e.Message));
				version = null;
			}
			return version;
		} // public string GetVersionJournalDbVersion ()


		/// <summary>
		///  Save version journal database version
		/// </summary>
		/// <returns></returns>
		public bool SaveVersionJournalDbVersion(string version)
		{
			bool result = true;
			DoLog(LogLevel.HighPriority, string.Format("Saving version {0}", version));
			try
			{
				// Any exception from the update or insert turns into a false result.
				UpdateVersionJournalTable(@"version", version);
			}
			catch (Exception)
			{
				result = false;
			}
			return result;
		} // public bool SaveVersionJournalDbVersion ()


		/// <summary>
		///  Update version journal table
		/// </summary>
		/// <param name="key"></param>
		/// <param name="value"></param>
		private void UpdateVersionJournalTable(string key, string value)
		{
			object result;
			// Updates the key when a row exists and inserts it otherwise, so the version key keeps
			// a single row.
			if ((result = this.ExecuteSingleQuery(string.Format(@"SELECT * FROM versionjournal WHERE key='{0}'", key))) != null)
			{
				ExecuteNonQueryCommand(string.Format(@"UPDATE versionjournal SET value='{0}' WHERE key='{1}'", value, key));
			}
			else
			{
				ExecuteNonQueryCommand(string.Format(@"INSERT INTO versionjournal (key, value) VALUES ('{0}', '{1}')", key, value));
			}
		} // private void UpdateVersionJournalTable (string key, string value)

		#endregion



		#endregion

		#region Database tables
		/// <summary>
		/// Definitions filled by InitializeTables; CheckTables and the conversion code run Check on
		/// them.
		/// </summary>
		protected DbTable m_itemsTable;
		protected DbTable m_foldersTable;
		protected DbTable m_categoriesTable;
		protected DbTable m_settingsTable;
		protected DbTable m_itemeventsTable;
		protected DbTable m_ignorelistTable;
		protected DbTable m_readReceipts;
		protected DbTable m_slowSyncPlanning;
		protected DbTable m_versionTable;
		protected DbTable m_provisions;
		protected DbTable m_views;
		protected DbTable m_folderview;
		protected DbTable m_meetings;
		#endregion


		#region Truncate methods
		/// <summary>
		///  Truncate given table
		/// </summary>
		/// <param name="table"></param>
		public void TruncateTable(string table)
		{
			// Deletes all rows but keeps the table and its indexes; errors are logged only.
			string command = string.Format("delete from {0}", table);
			try
			{
				ExecuteNonQueryCommand(command);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
		} // public void TruncateTable ( table )

		#endregion

		#region View methods

		public bool AddView(Microsoft.Office.Interop.Outlook.View view, int itemType, string folderPath)
		{
			bool result = false;
			// Inserts only when no view with the same title, item type and save option exists, so
			// repeated calls store one row.
			string command = string.Format("INSERT INTO views (title, view_type, xml, item_type, save_options, full_path) " +
				"SELECT @title,'{0}',@xml,'{1}','{2}',@fullPath " +
				"WHERE NOT EXISTS(SELECT 1 FROM views " +
				"WHERE title = @title AND item_type = '{1}' AND save_options = '{2}')",
				(int)view.ViewType, itemType, (int)view.SaveOption);
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = command;
				cmd.Parameters.Add(new SQLiteParameter(@"@title", view.Name ?? ""));
				cmd.Parameters.Add(new SQLiteParameter(@"@xml", view.XML ?? ""));
				// Standard views are stored with an empty path; GetNonDefaultViews selects the
				// others by a non-empty path.
				cmd.Parameters.Add(new SQLiteParameter(@"@fullPath", (view.Standard) ? "" : (folderPath ?? "")));
				try
				{
					cmd.ExecuteNonQuery();
					result = true;
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
				}
			}
			return result;
		}
		/// <summary>
		///  Get folder view
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, string> GetFolderView(Microsoft.Office.Interop.Outlook .Folder oFolder)
		{

			string folderFullPath = oFolder.FullFolderPath;
			int itemType = (int )oFolder.DefaultItemType;

			Dictionary<string, string> view = new Dictionary<string, string>();

			// Single quotes in the folder path are doubled so the quoted literal stays intact. The
			// view id comes from the folderview row for that path.
			string command = string.Format(@"select * from views where id_view = (select id_view from folderview where full_path='{0}')", folderFullPath?.Replace("'", "''"));
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				// When several rows match, the last one fills the dictionary; when none match, an
				// empty dictionary is returned.
				view["id"] = (result[0] != null) ? result[0].ToString() : null;
				view["title"] = (result[1] != null) ? result[1].ToString() : null;
				view["view_type"] = (result[2] != null) ? result[2].ToString() : null;
				view["item_type"] = (result[3] != null) ? result[3].ToString() : null;
				view["full_path"] = (result[4] != null) ? result[4].ToString() : null;
				view["save_option"] = (result[5] != null) ? result[5].ToString() : null;
				view["xml"] = (result[6] != null) ? result[6].ToString() : null;
			} // foreach
			return view;
		}



		public string GetViewId(string title, int itemType,int saveOptions)
		{
			// Returns the id of the first view matching title, item type and save option, or an
			// empty string when there is none.
			string command = string.Format(@"select * from views where title='{0}' and item_type={1} AND save_options={2}", title, itemType, saveOptions);
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				return result[0].ToString();
			} // foreach
			return string.Empty;
		}


		/// <summary>
		/// Add row into folder view table
		/// </summary>
		/// <returns></returns>
		public bool AddFolderView(Microsoft.Office.Interop.Outlook.Folder olFolder)
		{
			string folderFullPath = olFolder.FullFolderPath;
			Microsoft.Office.Interop.Outlook.View view = olFolder.CurrentView;
			int itemType = (int )olFolder.DefaultItemType;
			bool result = false;
			string sQuery = @"insert into folderview (full_path, id_view) values (@fullPath, @view)";
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;

				cmd.Parameters.Add(new SQLiteParameter("@fullPath", folderFullPath ?? ""));
                // The view id is resolved from the folder's current view; an unknown view stores
                // an empty string as its id.
                cmd.Parameters.Add(new SQLiteParameter("@view", GetViewId(view.Name, itemType,(int)view.SaveOption)));

				try
				{
					cmd.ExecuteNonQuery();
					result = true;
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return result;
		} // public bool AddFolderView ( olFolder )


		/// <summary>
		///  Update folder view
		/// </summary>
		/// <returns></returns>
		public bool UpdateFolderView(Microsoft.Office.Interop.Outlook.Folder olFolder, Dictionary<string, Object> fields)
		{
			string folderFullPath = olFolder.FullFolderPath;


			bool result = false;
			string set = "";
			// Builds "key='value'" pairs separated by commas, e.g. {favorite: 1} gives
			// "favorite='1'". An empty dictionary leaves the SET list empty, the statement fails,
			// and the method returns false.
			foreach ( KeyValuePair<string, object> entry in fields ) {
				set = set + (set.Length > 0 ? "," : "") + entry.Key + "='" + entry.Value?.ToString() + "'";
			}

			string sQuery = string.Format(@"update folderview set {1} where full_path = '{0}'", folderFullPath?.Replace("'", "''"), set);
			try
			{
				ExecuteNonQueryCommand(sQuery);
				result = true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}

			return result;
		} // public bool UpdateFolderView ( olFolder, fields )

		public List<string> GetFavoritesFolders()
		{
			List<string> favorites = new List<String>();

			// Column 0 of folderview is full_path, so the result lists folder paths.
			string command = string.Format(@"select * from folderview where favorite = 1");
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				favorites.Add(result[0].ToString());
			} // foreach
			return favorites;
		}


		public  List<Dictionary<string, string>> GetNonDefaultViews()
		{
			List<Dictionary<string, string>> views = new List<Dictionary<string, string>>();

			// Views with a non-empty path are the ones AddView stored for a specific folder.
			string command = string.Format(@"select * from views where full_path != ''");
			foreach (object[] result in ExecuteQuery(command, 100))
			{
				int view_type = int.Parse(result[0].ToString());
				views.Add(new Dictionary<string, string>
				{
					["title"] = result[1]?.ToString(),
					["view_type"] = result[2]?.ToString(),
					["item_type"] = result[3]?.ToString(),
					["full_path"] = result[4]?.ToString(),
					["save_option"] = result[5]?.ToString(),
					["xml"] = result[6]?.ToString()
	 });
			} // foreach
			return views;
		}
		#endregion
		#region Categories
		/// <summary>
		/// Get categories
		/// </summary>
		public Dictionary<string, Category> GetCategories()
		{
			Dictionary<string, Category> categories = new Dictionary<string, Category>();
			string command = @"SELECT * FROM categories";
			try
			{
				// Builds the category map, and any inconsistency makes the whole result null.
				foreach (object[] row in ExecuteQuery(command, 100)) {
					Category category = new Category ();
					category.Name = row[0] as string;
					category.ServerColor = row[1] as string;
					category.OutlookColor = row[2] as string;
					// An empty name, a duplicate name, or a name containing ',' or ';' makes the
					// method return null instead of a partial map.
					if ( string.IsNullOrEmpty ( category.Name ) ) {
						Logger.Instance.WriteLog("ERROR: Category sync: DB category with empty name!");
						return null;
					}
					if ( categories.ContainsKey ( category.Name ) ) {
						Logger.Instance.WriteLog("ERROR: Category sync: DB category name duplicity detected!");
						return null;
					}
					if ( category.Name.Contains(",") || category.Name.Contains(";") ) {
						Logger.Instance.WriteLog(string.Format("ERROR: Category sync: DB category name ({0}) contains ',' or ';'!",category.Name));
						return null;
					}
					categories.Add ( category.Name, category );
				} // foreach
			} catch ( Exception e ) {
				DoLog ( LogLevel.Error, e.Message );
				return null;
			}
			return categories;
		} // public Dictionary<string, Category> GetCategories ()

		/// <summary>
		///  Add category
		/// </summary>
		/// <param name="category"></param>
		/// <returns></returns>
		public bool AddCategory(Category category)
		{
			string sQuery;
			// A null server color is written as SQL NULL; otherwise it is quoted like the Outlook
			// color.
			if (category.ServerColor == null)
				sQuery = string.Format(@"INSERT INTO categories (name,server_color,outlook_color) VALUES (@categoryName,NULL,'{2}')",
				category.Name,
				category.ServerColor,
				category.OutlookColor
				);
			else
				sQuery = string.Format(@"INSERT INTO categories (name,server_color,outlook_color) VALUES (@categoryName,'{1}','{2}')",
				category.Name,
				category.ServerColor,
				category.OutlookColor
				);
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@categoryName", category.Name));
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return true;
		} // public bool AddCategory ( category )

		/// <summary>
		///  Delete category from db
		/// </summary>
		/// <param name="category"></param>
		/// <returns></returns>
		public bool DeleteCategory(Category category)
		{
			// The name is bound as a parameter, so it is matched exactly.
			string sQuery = string.Format(@"DELETE FROM categories WHERE name=@categoryName", category.Name);
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@categoryName", category.Name));
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return true;
		} // public bool DeleteCategory ( category )

		/// <summary>
		///  Update category colors in db
		/// </summary>
		/// <param name="category"></param>
		/// <returns></returns>
		public bool UpdateCategory(Category category)
		{
			// Colors are formatted into the text while the name is bound as a parameter.
			string sQuery = string.Format(@"UPDATE categories SET server_color='{0}',outlook_color='{1}' WHERE name=@categoryName",
				category.ServerColor,
				category.OutlookColor,
				category.Name
				);
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@categoryName", category.Name));
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
					return false;
				}
			}
			return true;
		} // public bool UpdateCategory ( category )

		#endregion
		#region IgnoreLists

		/// <summary>
		/// Get ignored items from given folder whose uids are in given collection
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="uidincludeHash"></param>
		/// <returns></returns>
		private Dictionary<long, bool> GetIgnoredHash(Folder folder, Dictionary<long, bool> uidincludeHash)
		{
			// Reads ignorelist rows with counter above 2, where column 1 is uid, and keeps only
			// uids in the inclusion set.
			string command = string.Format("select * from ignorelist where (folderentryid='{0}') and (counter>2)", folder.OutlookId);
			Dictionary<long, bool> ignoredHash = new Dictionary<long, bool>();
			try
			{
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					long uid = (long)row[1];
					// This in-memory filter is the path for 500 or more uids.
					if (uidincludeHash.ContainsKey(uid))
					{
						if (!ignoredHash.ContainsKey(uid))
						{
							ignoredHash.Add(uid, true);
						}
					}
				} // foreach
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("GetIgnoredHash", e);
			}
			return ignoredHash;
		} // private Dictionary<long, bool> GetIgnoredHash ( folder, uidincludeHash )

		/// <summary>
		/// Get ignored items from given folder matching given condition
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="condition"></param>
		/// <returns></returns>
		private Dictionary<long, bool> GetIgnoredHash(Folder folder, string condition)
		{
			// The condition is an OR chunk of uid tests from ListConditionUid.
			string command = string.Format("select * from ignorelist where (folderentryid='{0}') and ({1}) and (counter>2)", folder.OutlookId, condition);
			Dictionary<long, bool> ignoredHash = new Dictionary<long, bool>();
			try
			{
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					long uid = (long)row[1];
					if (!ignoredHash.ContainsKey(uid))
					{
						ignoredHash.Add(uid, true);
					}
				} // foreach
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("GetIgnoredHash", e);
			}
			return ignoredHash;
		} // private Dictionary<long, bool> GetIgnoredHash ( folder, condition )


		/// <summary>
		/// Check whether given item is ignored
		/// </summary>
		/// <param name="folderEntryId"></param>
		/// <param name="itemUid"></param>
		/// <returns></returns>
		public bool ItemIsIgnored(string folderEntryId, long itemUid)
		{
			bool result = false;
			// The uid is compared as quoted text; any returned row means the item is ignored.
			string command = string.Format("select * from ignorelist where (folderentryid='{0}') and (uid='{1}') and (counter>2)", folderEntryId, itemUid);
			try
			{
				object row = ExecuteSingleQuery(command);
				result = (row != null);
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("GetIgnoredHash", e);
			}
			return result;
		} // public bool ItemIsIgnored ( folderEntryId, itemUid )


		/// <summary>
		/// Get folder and count of its ignored items
		/// </summary>
		/// <param name="folderEntryId"></param>
		/// <returns></returns>
		public Tuple<Folder, int> GetIgnoreListContent(string folderEntryId)
		{
			string command = string.Format("select * from ignorelist where (counter>2) and (folderentryid='{0}')", folderEntryId);
			Tuple<Folder, int> result = null;
			try
			{
				// Returns null when the folder has no entry with counter above 2; the folder
				// itself may be null when it is not stored.
				Folder folder = GetFolder(folderEntryId);
				int counter = 0;
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					counter++;
				} // foreach
				if (counter > 0)
				{
					result = new Tuple<Folder, int>(folder, counter);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("GetIgnoreListContent", e);
			}
			return result;
		} // public Tuple <Folder, int> GetIgnoreListContent ( folderEntryId )


		public List<string> GetIgnoreListItems(string folderEntryId)
		{
			// Lists entry ids (column 3) of ignored rows, skipping uid-only rows whose entry id is
			// empty.
			string command = string.Format("select * from ignorelist where (counter>2) and (folderentryid='{0}') and itementryid != ''", folderEntryId);
			List<string> result = new List<string>();
			try
			{
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					result.Add( row[3].ToString() );
				} // foreach
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("GetIgnoreListContent", e);
			}
			return result;
		} // public List<string> GetIgnoreListItems ( folderEntryId )


		/// <summary>
		/// Get all ignored items
		/// </summary>
		/// <returns></returns>
		public Dictionary<string, Tuple<Folder, int>> GetIgnoreListContent()
		{
			// Groups ignored entries by folder id from column 0, resolving each folder once.
			string command = string.Format("select * from ignorelist where (counter>2)");
			Dictionary<string, Tuple<Folder, int>> result = new Dictionary<string, Tuple<Folder, int>>();
			try
			{
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					string folderEntryId = row[0] as string;
					if (!result.ContainsKey(folderEntryId))
					{
						Folder folder = GetFolder(folderEntryId);
						result.Add(folderEntryId, new Tuple<Folder, int>(folder, 0));
					} // if
					result[folderEntryId].Item2++;
				} // foreach
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("GetIgnoreListContent", e);
			}
			return result;
		} // public Dictionary<string, Tuple<Folder, int>> GetIgnoreListContent ()


		/// <summary>
		/// Clear ignore list for given folder
		/// </summary>
		/// <param name="entryId"></param>
		public void ClearIgnoreList(string entryId)
		{
			try
			{
				// Removes every ignore entry of the folder, whatever its counter; errors are
				// swallowed.
				ExecuteNonQueryCommand(string.Format("DELETE FROM ignorelist WHERE folderentryid='{0}'", entryId));
			}
			catch (Exception)
			{
			} // catch
		} // public void ClearIgnoreList ( entryId )


		/// <summary>
		///  Add given item to ignore list (unparsable for example)
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="uid"></param>
		public void AddIgnoredEntry(Folder folder, long uid)
		{
			try
			{
				string command;
				// The counter of the existing row is read from column 2.
				command = string.Format(@"select * from ignorelist where (folderentryid='{0}' and uid={1})", folder.OutlookId, uid);
				long counter = 0;
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					counter = (long)row[2];
					break;
				}
				// Worked sequence: the first call inserts counter 1, the second updates it to 2,
				// and the third to 3. Only from the third call on does the uid pass the counter>2
				// test used by the lookups.
				if (counter > 0)
				{
					counter++;
					command = string.Format(@"update ignorelist set counter={2} where (folderentryid='{0}' and uid={1})", folder.OutlookId, uid, counter);
				}
				else
				{
					// New uid-based rows leave itementryid unset and reason at its default.
					command = string.Format(@"insert into ignorelist (folderentryid,uid,counter) values('{0}',{1},{2})", folder.OutlookId, uid, 1);
				}
				try
				{
					ExecuteNonQueryCommand(command);
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("AddIgnoredEntry", e);
			}
		} // public void AddIgnoredEntry ( folder, uid )

		/// <summary>
		///  Add given item to ignore list (unparsable for example)
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="entryId"></param>
		/// <param name="failReason"></param>
		public void AddIgnoredEntry(Folder folder, string entryId, ItemFailReason failReason)
		{
			AddIgnoredEntry(folder.OutlookId, entryId, failReason);
		} // public void AddIgnoredEntry ( folder, entryId, failReason )

		public void AddIgnoredEntry(string folderOutlookId, string entryId, ItemFailReason failReason)
		{
			try
			{
				string command;
				// The lookup includes the reason, so the same entry can have separate rows for
				// different reasons.
				command = string.Format(@"select * from ignorelist where (folderentryid='{0}' and itementryid='{1}' and reason={2})", folderOutlookId, entryId, (int)failReason);
				long counter = 0;
				foreach (object[] row in ExecuteQuery(command, 100))
				{
					counter = (long)row[2];
					break;
				}
				if (counter > 0)
				{
					counter++;
					// The update matches folder and entry id only, so every row for that pair,
					// whatever its reason, gets the new counter.
					command = string.Format(@"update ignorelist set counter={2} where (folderentryid='{0}' and itementryid='{1}')", folderOutlookId, entryId, counter);
				}
				else
				{
					// Entry-based rows store uid 0 and the reason as an integer.
					command = string.Format(@"insert into ignorelist (folderentryid,itementryid,counter, uid,reason) values('{0}','{1}',{2}, 0, {3})", folderOutlookId, entryId, 1, (int)failReason);
				}
				try
				{
					ExecuteNonQueryCommand(command);
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
				}
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("AddIgnoredEntry", e);
			}
		} // public void AddIgnoredEntry ( folderOutlookId, entryId, failReason )

		/// <summary>
		///  Delete all ignored items from given folder
		/// </summary>
		/// <param name="folder"></param>
		/// <returns></returns>
		public void DeleteIgnoredHash(Folder folder)
		{
			// Called by EmptyFolder; errors are written as exceptions to the log.
			string command = string.Format("delete from ignorelist where (folderentryid='{0}')", folder.OutlookId);
			try
			{
				ExecuteNonQueryCommand(command);
			}
			catch (Exception e)
			{
				Logger.Instance.WriteException("DeleteIgnoredHash", e);
			}
		} // public void DeleteIgnoredHash( folder )


		/// <summary>
		/// Get ignored items from given folder whose uids are in given list
		/// </summary>
		/// <param name="folder"></param>
		/// <param name="uidList"></param>
		/// <returns></returns>
		public Dictionary<long, bool> GetIgnoredHash(Folder folder, List<long> uidList)
		{
			Dictionary<long, bool> ignored = null;
			// Below 500 uids the lookup uses chunked SQL conditions; at 500 or more it reads every
			// ignored row of the folder and filters in memory.
			if (uidList.Count < 500)
			{
				ignored = new Dictionary<long, bool>();
				List<string> uidlist = ListConditionUid(uidList);
				foreach (string conds in uidlist)
				{
					Dictionary<long, bool> hash = GetIgnoredHash(folder, conds);
					foreach (KeyValuePair<long, bool> kvp in hash)
					{
						if (!ignored.ContainsKey(kvp.Key))
						{
							ignored.Add(kvp.Key, true);
						}
					}
				}
			}
			else
			{
				// Duplicate uids are collapsed by the dictionary; the failed Add is logged.
				Dictionary<long, bool> uidincludeHash = new Dictionary<long, bool>();
				foreach (long l in uidList)
				{
					try
					{
						uidincludeHash.Add(l, true);
					}
					catch (Exception e)
					{
						DoLog(LogLevel.Error, e.Message);
					}
				}
				ignored = GetIgnoredHash(folder, uidincludeHash);
			}
			return ignored;
		} // public Dictionary<long, bool> GetIgnoredHash ( folder, uidList )
        #endregion
		#region varies methods

		/// <summary>
		/// Get temp folder id from settings table, create the setting when missing
		/// </summary>
		/// <returns></returns>
		public String GetTempFolderId()
		{
			string command = @"SELECT value FROM settings where setting='TEMPFOLDERID'";
			// Returns the stored value, possibly empty, when the setting exists.
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				return row[0] as string;
			} // foreach
			// On first use the setting is created with an empty value, so UpdateTempFolderId later
			// has a row to update.
			command = @"INSERT INTO settings (setting,value) VALUES ('TEMPFOLDERID','')";
			try
			{
				ExecuteNonQueryCommand(command);
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
			}
			return string.Empty;
		} // public String GetTempFolderId ()


		/// <summary>
		/// Update temp folder id in settings table
		/// </summary>
		/// <returns></returns>
		public bool UpdateTempFolderId(string folderId)
		{
			// Updates the existing row only; when GetTempFolderId has never run, no row exists and
			// nothing changes, though true is still returned.
			string command = string.Format(@"UPDATE settings SET value='{0}' WHERE setting='TEMPFOLDERID'", folderId);
			try
			{
				ExecuteNonQueryCommand(command);
				return true;
			}
			catch (Exception e)
			{
				DoLog(LogLevel.Error, e.Message);
				return false;
			}
		} // public bool UpdateTempFolderId ( folderId )


		/// <summary>
		/// Get count of settings rows
		/// </summary>
		/// <returns></returns>
		public int GetSettingsCount()
		{
			Int32 settingsCount = 0;
			string command = string.Format("select count(setting) from settings");
			// COUNT yields one row, read once.
			foreach (object[] row in ExecuteQuery(command, 100))
			{
				settingsCount = Convert.ToInt32(row[0]);
				break;
			}
			return settingsCount;
		} // public int GetSettingsCount ()


		/// <summary>
		/// Write into settings table stored in storage database
		/// </summary>
		public void SaveSettingsRows(Dictionary<String, String> settingsCollection)
		{
			lock (Locker)
			{
				// All settings are written in one transaction under the lock.
				using (SQLiteTransaction m_dbConnTransaction = m_connection.BeginTransaction())
				{
					foreach (KeyValuePair<string, string> item in settingsCollection)
					{
						SaveSettingsRow(item.Key, item.Value);
					} // foreach
					m_dbConnTransaction.Commit();
				} // using
			}
		} // public void SaveSettingsRows ()


		/// <summary>
		/// Write into settings table stored in storage database
		/// </summary>
		public void SaveSettingsRow(string key, string value)
		{
			string sQuery;
			object result;
			// Updates an existing key and inserts a new one, so each setting keeps one row; the
			// value is bound as a parameter.
			if ((result = this.ExecuteSingleQuery(string.Format(@"SELECT * FROM settings WHERE setting='{0}'", key))) != null)
			{
				sQuery = string.Format(@"UPDATE settings SET value=@value WHERE setting='{0}'", key);
			}
			else
			{
				sQuery = string.Format(@"INSERT INTO settings (setting, value) VALUES ('{0}', @value)", key);
			}
			using (SQLiteCommand cmd = m_connection.CreateCommand())
			{
				cmd.CommandText = sQuery;
				cmd.Parameters.Add(new SQLiteParameter(@"@value", value));
				try
				{
					cmd.ExecuteNonQuery();
				}
				catch (Exception e)
				{
					DoLog(LogLevel.Error, e.Message);
				}
			}
		} // public void SaveSettingsRow ()


		/// <summary>
		/// Load settings from "settings" table in storage database
		/// </summary>
		public IEnumerable LoadSettingsRows()
		{
			// Returns the lazy iterator itself. The lock is taken only when the caller enumerates,
			// and every two-element row shares one buffer.
			return this.ExecuteQuery("SELECT * FROM settings", 2);
		} // public IEnumerable LoadSettingsRows ()
		#endregion
		#region ForceSlowSyncPlanning

		public void EstablishSlowSyncPlan(string folderId)
		{
			lock (m_locker)
			{
				try
				{
					// Creates a zeroed plan row for the folder only when none exists.
					object planned = ExecuteSingleQuery(string.Format(@"SELECT planned FROM slowsyncplanning WHERE folderid='{0}'", folderId));
					if (planned == null)
					{
						// The insert is sent through ExecuteSingleQuery, which runs it while
						// opening a reader that returns no row.
						ExecuteSingleQuery(string.Format(@"INSERT INTO slowsyncplanning (planned,lastdate,lasterror,folderid) VALUES ('0', '0','0','{0}')", folderId));
					}
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get status of slow sync planning", e.Message));
				}
			}
		} // public void EstablishSlowSyncPlan ( folderId )


		/// <summary>
		/// Returns true if the slow synchronization is planned
		/// </summary>
		public bool SlowSyncIsPlanned(string folderId)
		{
			lock (m_locker)
			{
				bool result = false;
				try
				{
					object planned = ExecuteSingleQuery(string.Format(@"SELECT planned FROM slowsyncplanning WHERE folderid='{0}'", folderId));
					// A missing row gives null, the cast throws, and the answer is false.
					result = (long)planned == 1;
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get status of slow sync planning", e.Message));
				}
				return result;
			}
		} // public bool SlowSyncIsPlanned ( folderId )


		/// <summary>
		/// Forces slow synchronization to start on next WhatChanged
		/// </summary>
		public void SlowSyncSchedule(string folderId)
		{
			lock (m_locker)
			{
				try
				{
					// Sets planned to 1; a folder with no plan row is left unchanged.
					ExecuteNonQueryCommand(string.Format(@"UPDATE slowsyncplanning SET planned=1 WHERE folderid='{0}'", folderId));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to schedule slow sync {0}", e.Message));
				}
			}
		} // public void SlowSyncSchedule ( folderId )


		/// <summary>
		/// Dismisses the slow synchronization from the schedule
		/// </summary>
		public void DismissSlowSync(string folderId)
		{
			lock (m_locker)
			{
				try
				{
					// Sets planned back to 0 for the folder.
					ExecuteNonQueryCommand(string.Format(@"UPDATE slowsyncplanning SET planned=0 WHERE folderid='{0}'", folderId));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to dismiss slow sync {0}", e.Message));
				}
			}
		} // public void DismissSlowSync ( folderId )


		/// <summary>
		/// Returns the date of last slow synchronization
		/// </summary>
		public DateTime SlowSyncLastDate(string folderId)
		{
			lock (m_locker)
			{
				DateTime result = DateTime.MinValue;
				try
				{
					object lastDate = ExecuteSingleQuery(string.Format(@"SELECT lastdate FROM slowsyncplanning WHERE folderid='{0}'", folderId));
					// lastdate is a text column holding ticks, e.g. "0" gives DateTime.MinValue. A
					// missing row or text that does not parse also gives MinValue.
					result = new DateTime(long.Parse((string)lastDate));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get last date of slow sync", e.Message));
				}
				return result;
			}
		} // public DateTime SlowSyncLastDate ( folderId )


		/// <summary>
		/// Set date of last slow sync
		/// </summary>
		public void SlowSyncDateSet(string folderId, DateTime dateTime)
		{
			lock (m_locker)
			{
				try
				{
					// Ticks are written unquoted into the text column, and SQLite stores them as
					// text, which the string cast above depends on.
					ExecuteNonQueryCommand(string.Format(@"UPDATE slowsyncplanning SET lastdate={0} WHERE folderid='{1}'", dateTime.Ticks.ToString(), folderId));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to set last date of slow sync {0}", e.Message));
				}
			}
		} // public void SlowSyncDateSet ( folderId, dateTime )


		/// <summary>
		/// Returns the error of last slow synchronization
		/// </summary>
		public int SlowSyncLastError()
		{
			lock (m_locker)
			{
				int result = 0;
				// Reads lasterror from the first plan row, whatever the folder.
				string command = string.Format(@"SELECT lasterror FROM slowsyncplanning");
				try
				{
					object lastDate = ExecuteSingleQuery(command);
					result = (int)(long)lastDate;
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to get last error of slow sync", e.Message));
				}
				return result;
			}
		} // public int SlowSyncLastError ()


		/// <summary>
		/// Set error of last slow sync
		/// </summary>
		public void SlowSyncLastErrorSet(int error)
		{
			lock (m_locker)
			{
				try
				{
					// Has no WHERE clause, so the error value is written to every folder's plan
					// row.
					ExecuteNonQueryCommand(string.Format(@"UPDATE slowsyncplanning SET lasterror={0}", error));
				}
				catch (Exception e)
				{
					Logger.Instance.WriteLog(LogLevel.Error, string.Format(@"Unable to set last error of slow sync {0}", e.Message));
				}
			}
		} // public void SlowSyncLastErrorSet ( error )
		#endregion
	} // public class Database
} // namespace Zaltavex.OutlookConnectorStorage
