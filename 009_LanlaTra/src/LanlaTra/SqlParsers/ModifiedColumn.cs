namespace LanlaTra.SqlParsers
{
    /// <summary>
    /// One column written by a SQL write query, paired with the parameter that supplies its value.
    /// </summary>
    public class ModifiedColumn
    {
        private string _name;
        private string _table;
        private int _parameterIndex;

        /// <summary>
        /// The name of this SQL column
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        /// <summary>
        /// The name of the SQL table the column belongs to
        /// </summary>
        public string Table
        {
            get { return _table; }
            set { _table = value; }
        }
        /// <summary>
        /// Integer index of the parameter in the parameters collection
        /// </summary>
        public int ParameterIndex
        {
            get { return _parameterIndex; }
            set { _parameterIndex = value; }
        }
    }
}
