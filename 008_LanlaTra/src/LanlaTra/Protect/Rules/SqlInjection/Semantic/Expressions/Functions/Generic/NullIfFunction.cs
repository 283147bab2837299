namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// NULLIF SQL functions.
    /// </summary>
    public class NullIfFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "NULLIF";
    }
}
