namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// SYSTEM_USER SQL functions.
    /// </summary>
    public class SystemUserFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "SYSTEM_USER";
    }
}
