using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Factory which is used to create <see cref="OperatorSqlExpression"/> instances.
    /// </summary>
    public interface IOperatorFactory
    {
        /// <summary>
        /// Creates a <see cref="OperatorSqlExpression"/> which is identified by a particular <param name="opName"/>
        /// </summary>
        /// <param name="opName">A <see cref="OperatorSqlExpression.Name"/> under which the operation was recorded.</param>
        /// <returns>New instance of <see cref="OperatorSqlExpression"/>.</returns>
        /// <exception cref="ArgumentException">If there's no any operation with the particular <param name="opName"/>.</exception>
        OperatorSqlExpression Create(string opName);
    }
}
