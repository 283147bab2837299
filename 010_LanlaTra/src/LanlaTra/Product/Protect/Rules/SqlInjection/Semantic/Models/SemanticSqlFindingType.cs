namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// A mutually exclusive type of a finding that can occur while executing an SQLi analysis.
    /// </summary>
    public enum SemanticSqlFindingType
    {
        /// <summary>
        /// A finding was detected that contains a potentially dangerous SQL statement chain.
        /// </summary>
        Chaining,
        /// <summary>
        /// A finding was detected that contains a suspicious SQL UNION operation.
        /// </summary>
        SuspiciousUnion,
        /// <summary>
        /// A finding was detected that contains a dangerous SQL function.
        /// </summary>
        DangerousFunction,
        /// <summary>
        /// A finding was detected that contains an SQL tautology (always true) condition.
        /// </summary>
        Tautology,
    }
}
