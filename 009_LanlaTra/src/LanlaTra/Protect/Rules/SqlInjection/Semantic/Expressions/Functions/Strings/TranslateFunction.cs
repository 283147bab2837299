namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Expressions.Functions.Strings
{
	/// <summary>
	/// Represents the "TRANSLATE" function.
	/// </summary>
    public class TranslateFunction : FunctionSqlExpression
    {
        #region SqlExpression Members

        /// <inheritdoc />
        public override string FunctionName { get; set; } = "TRANSLATE";

        #endregion
    }
}
