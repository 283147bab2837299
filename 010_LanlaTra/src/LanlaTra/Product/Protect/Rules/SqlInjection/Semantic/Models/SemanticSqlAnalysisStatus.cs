namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models
{
    /// <summary>
    /// A mutually exclusive status of an analysis which was returned from <see cref="ISemanticSqlAnalyzer"/>.
    /// </summary>
    public enum SemanticSqlAnalysisStatus
    {
        /// <summary>
        /// Default value, so a status that was never set reads as Unknown rather than Success.
        /// </summary>
        Unknown,

        /// <summary>
        /// <see cref="DataflowContext"/> is free of fingings.
        /// </summary>
        Success,

        /// <summary>
        /// The specified database dialect is not known.
        /// </summary>
        DialectUnknown,

        /// <summary>
        /// Antlr throwed a parsing error.
        /// </summary>
        ParsingError,

        /// <summary>
        /// Unexpected error happened while walking.
        /// </summary>
        ErrorWhileWalking,
    }
}
