namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// CURRENT_USER SQL functions.
    /// </summary>
    public class CurrentUserFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "CURRENT_USER";
    }
}
