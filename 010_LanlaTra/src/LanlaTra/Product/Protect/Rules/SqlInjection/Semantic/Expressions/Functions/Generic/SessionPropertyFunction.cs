/*
 * Declares SESSIONPROPERTY with no reduction of its own, so reducing a call uses the base class
 * behaviour unchanged.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Generic
{
    /// <summary>
    /// More info at https://docs.microsoft.com/en-us/sql/t-sql/functions/sessionproperty-transact-sql.
    /// </summary>
    public class SessionPropertyFunction : FunctionSqlExpression
    {
        public override string FunctionName { get; set; } = "SESSIONPROPERTY";
    }
}
