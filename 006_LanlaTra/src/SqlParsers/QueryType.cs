namespace LanlaTra.SqlParsers
{
    /// <summary>
    /// A enum value indicating the precalculated SQL query type
    /// </summary>
    public enum QueryType
    {
        /// <summary>
        /// Read query type (e.g., SELECT). Always considered a lower risk attack.
        /// </summary>
        Read,

        /// <summary>
        /// Write query type (e.g., UPDATE, INSERT). Always considered a higher risk attack.
        /// </summary>
        Write,

        /// <summary>
        /// Queries where the sql query type was not able to be calcualted.
        /// </summary>
        Unsupported
    }
}
