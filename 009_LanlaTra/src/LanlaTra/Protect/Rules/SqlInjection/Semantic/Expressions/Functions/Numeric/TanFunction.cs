namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
	/// <summary>
	/// Represents the "TAN" function.
	/// </summary>
	public class TanFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "TAN";

        #endregion
    }
}
