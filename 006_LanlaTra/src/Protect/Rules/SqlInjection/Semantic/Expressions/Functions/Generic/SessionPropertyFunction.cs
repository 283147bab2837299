/*
 * Declares the SESSIONPROPERTY function name only; reduction is left to the base class.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    public class SessionPropertyFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SESSIONPROPERTY";
    }
}
