namespace LanlaTra.SqlParsers
{
    /// <summary>
    /// Represents a column selected within a select query
    /// </summary>
    public class SelectedColumn
    {
        /// <summary>
        /// The name of the column
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The table of the column
        /// </summary>
        public string Table { get; set; }

        /// <summary>
        /// The schema of the table
        /// </summary>
        public string TableSchema { get; set; }

        /// <summary>
        /// Two columns are equal when name, table and schema all match; nulls compare equal to
        /// nulls.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is SelectedColumn column)
            {
                return Name == column.Name && Table == column.Table && TableSchema == column.TableSchema;
            }
            // Non-SelectedColumn objects fall back to reference equality, which is false.
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Null parts hash as 0, keeping the hash consistent with Equals on null fields.
            return CombineHashcodes(CombineHashcodes(Name?.GetHashCode() ?? 0, Table?.GetHashCode() ?? 0), TableSchema?.GetHashCode() ?? 0);
        }

        private static int CombineHashcodes(int h1, int h2)
        {
            // Computes h1 * 33 XOR h2; for example h1 = 2, h2 = 1 gives 66 ^ 1 = 67. The shift may
            // overflow and wrap, which is harmless.
            return (((h1 << 5) + h1) ^ h2);
        }
    }
}
