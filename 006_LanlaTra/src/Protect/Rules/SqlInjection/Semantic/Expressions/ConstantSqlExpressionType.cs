/*
 * Kinds of literal or constant value a constant SQL expression node can hold.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions
{
    public enum ConstantSqlExpressionType
    {
        Null,
        Default,
        VariableReference,
        String,
        Binary,
        Integer,
        Floating,
        Money
    }
}
