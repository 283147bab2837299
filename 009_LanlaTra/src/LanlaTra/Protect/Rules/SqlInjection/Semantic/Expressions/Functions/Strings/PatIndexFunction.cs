/*
 * Names PATINDEX without overriding Reduce, so the base class handles all reduction.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
    public class PatIndexFunction : FunctionSqlExpression
    {
        private string name = "PATINDEX";

        public override string FunctionName { get => this.name; set => this.name = value; }
    }
}
