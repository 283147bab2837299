namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Operators {
    /// <summary>
    /// Stands for an operator that could not be classified. It never folds, so comparisons and NOTs
    /// over it also stay unknown.
    /// </summary>
    public class UnknownOperator : OperatorSqlExpression {
        public sealed override string OperatorName {
            get => base.OperatorName;
            set => base.OperatorName = value;
        }

        public UnknownOperator() {
        }

        public UnknownOperator(string op) {
            // The name wraps the operator text in '?' marks and is followed by the Context text.
            OperatorName = "?" + op + "?(" + Context.Text + ")";
        }

        protected override SqlExpression Reduce(SqlExpression reducedLeft, SqlExpression reducedRight) {
            return new UnknownSqlExpression();
        }
    }
}
