namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// ISNUMERIC sql functions.
    /// </summary>
    public class IsNumericFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "ISNUMERIC";
    }
}
