namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
	/// <summary>
	/// Represents the "COS" function.
	/// </summary>
	public class CosFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "COS";

        #endregion
    }
}
