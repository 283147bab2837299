namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// SESSION_USER SQL functions.
    /// </summary>
    public class SessionUserFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "SESSION_USER";
    }
}
