namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Numeric
{
	/// <summary>
	/// Represents the "LOG" function.
	/// </summary>
	public class LogFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "LOG";

        #endregion
    }
}
