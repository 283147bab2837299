using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions;
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    /// <summary>
    /// Registers REPLACE by name only; never reduced here.
    /// </summary>
    public class ReplaceFunction : FunctionSqlExpression
    {
        private string name = "REPLACE";

        public override string FunctionName { get => this.name; set => this.name = value; }
    }
}
