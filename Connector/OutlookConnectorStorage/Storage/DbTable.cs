using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Zaltavex.OutlookConnectorStorage.Storage
{
    /// <summary>
    /// Database column
    /// </summary>
    public class DbColumn
    {
        #region private members
        /// <summary>
        /// column's name
        /// </summary>
        private string m_name;

        /// <summary>
        /// column's type
        /// </summary>
        private string m_type;

        /// <summary>
        /// column's default value
        /// </summary>
        private string m_default;

        /// <summary>
        /// allow null/not null
        /// </summary>
        private bool m_notnull;

        /// <summary>
        /// flowks we are dealing with primary key
        /// </summary>
        private bool m_primary;

        /// <summary>
        /// When set, GetCreateStatement appends AUTOINCREMENT after PRIMARY KEY; SQLite accepts
        /// that only on an INTEGER PRIMARY KEY column.
        /// </summary>
        private bool m_autoincrement;

        #endregion

        #region accessors
        /// <summary>
        /// Get column's name
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }
        #endregion

        #region constructor & destructor

        /// <summary>
        /// initialize database row with values and nullable notnull value
        /// </summary>
        /// <param name="name">row's name</param>
        /// <param name="type">row's type</param>
        /// <param name="notnull">allow null/not null</param>
        /// <param name="primary">column is a primary key</param>
        /// <param name="autoincrement">autoincrement key</param>
        public DbColumn(string name, string type, bool notnull, bool primary, bool autoincrement)
            : this(name, type, notnull, primary, autoincrement, null)
        {
        }

        /// <summary>
        /// initialize database row with values
        /// </summary>
        /// <param name="name">row's name</param>
        /// <param name="type">row's type</param>
        /// <param name="notnull">allow null/not null</param>
        /// <param name="primary">column is a primary key</param>
        /// <param name="autoincrement">autoincrement key</param>
        /// <param name="defaultValue">Default value</param>
        public DbColumn(string name, string type, bool notnull, bool primary, bool autoincrement, string defaultValue)
        {
            m_name = name;
            m_type = type;
            m_notnull = notnull;
            m_primary = primary;
            m_autoincrement = autoincrement;
            m_default = defaultValue;
        }

        /// <summary>
        /// Create row for SQLite creation
        /// </summary>
        /// <returns>row statement for create table command</returns>
        public string GetCreateStatement()
        {
            // Clauses are appended in a fixed order: type, not null, default, PRIMARY KEY,
            // AUTOINCREMENT. For example ("id", "integer", true, true, true) gives "id integer not
            // null PRIMARY KEY AUTOINCREMENT".
            string result = string.Format("{0} {1}", m_name, m_type);
            if (m_notnull) result += " not null";
            // The default value is inserted as raw SQL text, so a string default must already
            // carry its own quotes.
            if (m_default != null) result += " default " + m_default;
            if (m_primary) result += " PRIMARY KEY";
            if (m_autoincrement) result += " AUTOINCREMENT";

            return result;
        }

        #endregion

        public bool IsEqualTo(string name, string type)
        {
            // Throws if type is null, so callers must pass the type text read from the table.
            string typeLow = type.ToLowerInvariant();
            string thisTypeLow = m_type.ToLowerInvariant();

            return (name.ToLowerInvariant() == m_name.ToLowerInvariant() && (
                typeLow == thisTypeLow || (typeLow == "int" && thisTypeLow == "integer") 
                || (typeLow == "integer" && thisTypeLow == "int" ) ));
            
            
        }
    }

    /// <summary>
    /// Representing database table
    /// </summary>
    public class DbTable
    {
        #region private members
        /// <summary>
        /// current database instance
        /// </summary>
        private Database m_database;

        /// <summary>
        /// table's name
        /// </summary>
        private string m_name;

        /// <summary>
        /// column's array
        /// </summary>
        private List<DbColumn> m_columns;

        /// <summary>
        /// index's array
        /// </summary>
        private List<string> m_indexes;
        #endregion

        #region accessors

        /// <summary>
        /// The order of this list is the expected column order in the table; Check compares columns
        /// by position, not by name.
        /// </summary>
        public List<DbColumn> Columns
        {
            get { return m_columns; }
        }

        #endregion

        #region constructor & destructor

        /// <summary>
        /// constructor
        /// </summary>
        public DbTable(Database database, string name)
        {
            m_database = database;
            m_name = name;
            m_columns = new List<DbColumn>();
            m_indexes = new List<string>();
        }
        #endregion

        #region public methods

        public void AddColumn(DbColumn row)
        {
            m_columns.Add(row);
        }

        /// <summary>
        /// Each entry is passed as it stands to Database.CheckIndex together with the table name.
        /// </summary>
        public void AddIndex(string columns)
        {
            m_indexes.Add(columns);
        }

        /// <summary>
        /// Builds the whole CREATE TABLE statement from the columns in the order they were added.
        /// Indexes are not part of it; Check handles them separately.
        /// </summary>
        public string GetCreateStatement()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(string.Format("CREATE TABLE {0} (", m_name));

            // endline
            sb.Append("\r\n");

            bool first = true;
            foreach (var column in m_columns)
            {
                if (!first)
                {
                    // add comma separating columns
                    sb.Append(",\r\n");
                }

                sb.Append(column.GetCreateStatement());

                first = false;
            }

            sb.Append(");");

            return sb.ToString();
        }


        /// <summary>
        /// Verifies the table layout. A missing table is created, and columns missing at the end
        /// are added with ALTER TABLE. It returns false if anything still does not match.
        /// </summary>
        public bool Check()
        {
            return Check(true);
        }

        /// <summary>
        /// doSecondCheck limits repair to one round: after adding columns the method calls itself
        /// once with false, so it cannot recurse without end.
        /// </summary>
        private bool Check(bool doSecondCheck)
        {
            bool result = true;
            if (!m_database.TableExists(m_name))
            {
                try
                {
                    m_database.ExecuteNonQueryCommand(GetCreateStatement());
                }
                finally
                {
                    // Runs in finally so the table is checked again even when creation failed. Any
                    // exception from the create command still propagates after this.
                    result = m_database.TableExists(m_name);
                }
            }

            if (!result)
            {
                Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("problems with creation of table {0}", m_name));

                return false;
            }

            // check columns
            string query = string.Format("PRAGMA table_info({0}) ", m_name);

            int i = 0;
            // The query asks for at most 100 rows, so columns beyond the hundredth are never
            // compared.
            foreach (object[] row in m_database.ExecuteQuery(query, 100))
            {
                // results:
                // source zaltavex: array( [0] => 0, [cid] => 0, [1] => resourceid, [name] => resourceid, [2] => integer, [type] => integer, [3] => 0, [notnull] => 0, [4] => , [dflt_value] => , [5] => 1, [pk] => 1 )
                // local : array( [0] => 0, [cid] => 0, [1] => resourceid, [name] => resourceid, [2] => INTEGER, [type] => INTEGER, [3] => 0, [notnull] => 0, [4] => , [dflt_value] => , [5] => 1, [pk] => 1 ) 

                string name = row[1] as string;
                string type = row[2] as string;

                // Columns must match by position. A mismatch at any index fails the check without
                // repair, because only trailing columns can be added.
                if (i < m_columns.Count)
                {

                    if (!m_columns[i].IsEqualTo(name, type))
                    {
                        Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Db consistence problem, table {0}, column {1}, found:{2}, expected:{3}",
                            new object[] { m_name, i, name + "->" + type, m_columns[i].GetCreateStatement() }));

                        return false;
                    }
                }
                else
                {
                    // columns found, but there are more columns than expected
                    break;
                }

                ++i;
            }

            // The table has fewer columns than expected. Try to append the missing ones in order;
            // the first failure stops the loop, and the re-check then reports the shortfall.
            if (i < m_columns.Count && doSecondCheck)
            {
                while(i < m_columns.Count)
                {
                    try
                    {
                        m_database.ExecuteNonQueryCommand(string.Format("ALTER TABLE {0} ADD {1};", m_name, m_columns[i].GetCreateStatement()));
                        
                    }
                    catch(Exception)
                    {
                        break;
                    }
                
                    ++i;
                }

                // Re-reads the layout after altering the table, with repair switched off.
                result = Check(false);
            }
            else
            {
                result = i >= m_columns.Count;


                if (!result)
                {
                    Zaltavex.GarviTra.Log.Logger.Instance.WriteLog(string.Format("Db consistence not valid, table:{0}, existing columns:{1}, expected colmns:{2} ", m_name, i, m_columns.Count));
                }
            }

            if(!result)
            {
               return false;
            }


            // Every index is checked even after one fails, so each one gets its own chance to be
            // checked or created.
            foreach (var index in m_indexes)
            {
                if (!m_database.CheckIndex(m_name, index)) result = false;
            }
            return result;

        }
        #endregion

    }
}
