/*
 * Lists the kinds of constant SQL expression: null, default, variable reference, or a string,
 * binary, integer, floating or money literal.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions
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
        Money,
    }
}
