/*
 * Declares the SYSTEM_USER function name only; reduction is left to the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class SystemUserFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SYSTEM_USER";
    }
}
