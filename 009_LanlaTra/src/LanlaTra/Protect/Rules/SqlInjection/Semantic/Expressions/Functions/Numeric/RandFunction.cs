namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
	/// <summary>
	/// Represents the "RAND" function.
	/// </summary>
	public class RandFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "RAND";

        #endregion
    }
}
