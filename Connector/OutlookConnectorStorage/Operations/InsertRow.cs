/*
 * Builds INSERT statement text from a table name and ordered tuples. ToString joins the names into
 * a column list and the values into a matching VALUES list in the same order. Quoted tuples have
 * single quotes doubled and are wrapped in quotes, while unquoted ones are written as formatted.
 */
using System;
using System.Text;
using Zaltavex.OutlookConnectorStorage.Operations.Base;

namespace Zaltavex.OutlookConnectorStorage.Operations
{
    public class InsertRow
    {
        public InsertRow(string tableName, params IDatabaseTuple[] tuples)
        {
            m_tableName = tableName;
            m_tuples = tuples;
        }

        private string m_tableName;
        private IDatabaseTuple[] m_tuples;

        public override string ToString()
        {
            var sb = new StringBuilder();            
            var valuessb = new StringBuilder();

            for (int i = 0; i < m_tuples.Length; i++)
            {
                var tuple = m_tuples[i];
                sb.Append(tuple.Name);
                // For example, O'Neil becomes 'O''Neil'.
                object value = tuple.IsParenthesised ? Convert.ToString(tuple.Value).Replace("'", "''") : tuple.Value;
                valuessb.Append(string.Format("{0}{1}{0}", tuple.IsParenthesised ? "'" : string.Empty, value));
                if (i + 1 < m_tuples.Length)
                {
                    sb.Append(", ");
                    valuessb.Append(", ");
                }                
            }

            // With no tuples both lists are empty, giving INSERT INTO t () VALUES ().
            var query =  string.Format("INSERT INTO {0} ({1}) VALUES ({2})", m_tableName, sb.ToString(), valuessb.ToString());

            return query;
        }
    }
}
