namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	/// <summary>
	/// Represents the "UNICODE" function.
	/// </summary>
    public class UnicodeFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "UNICODE";

        #endregion
    }
}
