using System;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Factory which is used to create <see cref="FunctionSqlExpression"/> instances.
    /// </summary>
    public interface IFunctionFactory
    {
        /// <summary>
        /// Creates a <see cref="FunctionSqlExpression"/> which is identified by a particular <param name="functionName"/>
        /// </summary>
        /// <param name="functionName">A <see cref="OperatorSqlExpression.Name"/> under which the operation was recorded.</param>
        /// <returns>New instance of <see cref="FunctionSqlExpression"/>.</returns>
        /// <exception cref="ArgumentException">If there's no any operation with the particular <param name="functionName"/>.</exception>
        FunctionSqlExpression Create(string functionName);
    }
}
