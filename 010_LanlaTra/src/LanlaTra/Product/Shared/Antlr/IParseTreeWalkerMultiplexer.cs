using System.Collections.Generic;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Product.Shared.Antlr
{
    /// <summary>
    /// Represents Antlr's <see cref="ParseTreeWalker"/> which is capable of
    /// visiting multiple <see cref="IParseTreeListener"/>s that articulate the inspected rule.
    /// </summary>
    public interface IParseTreeWalkerMultiplexer
    {
        /// <summary>
        /// Visits multiple <see cref="IParseTreeListener"/>s that articulate the inspected rule.
        /// </summary>
        /// <param name="listeners">
        /// Semantic knowledge holders which should be visited by Antlr's <see cref="ParseTreeWalker"/>.
        /// </param>
        /// <param name="tree">Parse tree of an inspected SQL query.</param>
        void Walk(IList<IParseTreeListener> listeners, IParseTree tree);

        /// <summary>
        /// Visits multiple <see cref="IParseTreeListener"/>s that articulate the inspected rule.
        /// </summary>
        /// <param name="listeners">
        /// Semantic knowledge holders which should be visited by Antlr's <see cref="ParseTreeWalker"/>.
        /// </param>
        /// <param name="tree">Parse tree of an inspected SQL query.</param>
        void Walk(IEnumerable<IParseTreeListener> listeners, IParseTree tree);
    }
}
