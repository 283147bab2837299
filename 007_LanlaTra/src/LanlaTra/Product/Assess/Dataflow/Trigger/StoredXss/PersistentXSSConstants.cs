namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public static class PersistentXSSConstants
    {
        // keys used internally for passing stuff around
        public const string ReadQueryKey = "readQuery";
        /// <summary>
        /// The Read and ColumnIndex keys are internal only, so changing them affects no stored
        /// finding.
        /// </summary>
        public const string ReadTaintedTableKey = "readTable";
        public const string ReadTaintedColumnKey = "readColumn";
        public const string ColumnIndexKey = "columnIndex";

        // keys used externally as a finding's data, do not change!
        public const string WriteQueryKey = "writeQuery";
        /// <summary>
        /// The Write keys appear in finding data, so changing their text changes what findings
        /// contain.
        /// </summary>
        public const string WriteDateTimeKey = "writeDateTimeUtc";
        public const string WriteRequestUrl = "writeRequestUrl";
    }
}
