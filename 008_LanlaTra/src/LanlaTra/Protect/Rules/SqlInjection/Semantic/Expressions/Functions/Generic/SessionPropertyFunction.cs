namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// SESSIONPROPERTY SQL function.
    /// </summary>
    public class SessionPropertyFunction : FunctionSqlExpression
    {
        /// <inheritdoc />
        public override string FunctionName { get; set; } = "SESSIONPROPERTY";
    }
}
