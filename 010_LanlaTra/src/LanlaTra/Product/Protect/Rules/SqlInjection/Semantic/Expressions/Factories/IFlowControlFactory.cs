using System;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.FlowControls;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Expressions.Factories
{
    /// <summary>
    /// Factory which is used to create <see cref="ControlFlowExpression"/> instances.
    /// </summary>
    public interface IFlowControlFactory
    {
        /// <summary>
        /// Creates a <see cref="ControlFlowExpression"/> which is identified by a particular <param name="opName"/>
        /// </summary>
        /// <param name="opName">A <see cref="ControlFlowExpression.Name"/> under which the operation was recorded.</param>
        /// <returns>New instance of <see cref="ControlFlowExpression"/>.</returns>
        /// <exception cref="ArgumentException">If there's no any operation with the particular <param name="opName"/>.</exception>
        ControlFlowExpression Create(string opName);
    }
}
