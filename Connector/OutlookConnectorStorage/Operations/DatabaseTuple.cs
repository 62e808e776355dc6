/*
 * Name/value pair consumed by InsertRow, with setters that only this class can reach. The
 * two-argument constructor defaults IsParenthesised to true, so the value is quoted as a string
 * literal unless false is passed.
 */
using Zaltavex.OutlookConnectorStorage.Operations.Base;

namespace Zaltavex.OutlookConnectorStorage.Operations
{
    public class DatabaseTuple : IDatabaseTuple
    {
        public DatabaseTuple(string name, string value) : this(name, value, true)
        {
            
        }

        public DatabaseTuple(string name, string value, bool isParenthesised)
        {
            Name = name;
            Value = value;
            IsParenthesised = isParenthesised;
        }


        public bool IsParenthesised { get; private set; }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}
