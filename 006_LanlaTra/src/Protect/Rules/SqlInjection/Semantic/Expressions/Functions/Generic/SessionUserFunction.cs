/*
 * Declares the SESSION_USER function name only; reduction is left to the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class SessionUserFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SESSION_USER";
    }
}
