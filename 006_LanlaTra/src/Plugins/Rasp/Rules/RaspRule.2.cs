using System;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Plugins.Rasp.Rules
{
    /// <summary>
    /// Represents an RASP detection rule.
    /// </summary>
    public abstract class RaspRule
    {
        /// <summary>
        /// Gets the global, unique identifier for this rule.
        /// </summary>
        public abstract string Id { get; }

        /// <summary>
        /// Determines whether the input type contains values for this type of rule.
        /// </summary>
        /// <returns><c>true</c> if this rule cares about the given input type; otherwise, <c>false</c>.</returns>
        /// <remarks>
        /// This is an optimization: methods that enter RASP should execute quickly.  This method is run to determine if
        /// opening a dataflow and scanning our request inputs is worth it.
        /// </remarks>
        public abstract bool AppliesToInputType(UserInputType inputType);

        /// <summary>
        /// Determines if the given value provided to Rasp evaluates as safe, is worth watching, or is an attack signature that should lead to blocking.
        /// </summary>
        /// <remarks>
        /// This is highly performance-sensitive, given how many times it can be called.
        /// </remarks>
        /// <param name="inputType">Type of the input.</param>
        /// <param name="inputName">Name of the input.</param>
        /// <param name="value">The value.</param>
        /// <param name="traits">A set of bit flags that may be relevant to you.  <see cref="InputTraits"/></param>
        /// <returns>The evaluation of the input.</returns>
        public abstract InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits);
    }
}
