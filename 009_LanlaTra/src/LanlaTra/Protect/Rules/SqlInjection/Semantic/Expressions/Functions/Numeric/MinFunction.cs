namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
	/// <summary>
	/// Represents the "MIN" function.
	/// </summary>
	public class MinFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "MIN";

        #endregion
    }
}
