using Antlr4.Runtime.Tree;
using System.Collections.Generic;

namespace LanlaTra.Antlr
{
    /// <summary>
    /// Handles walking i.e. visiting all nodes in a single <see cref="IParseTree"/>
    /// with multiple <see cref="IParseTreeListener"/>.
    /// </summary>
    public interface IParseTreeWalkerMultiplexer
    {
        /// <summary>
        /// Walks the specified tree with the specified listeners.
        /// </summary>
        /// <param name="listeners">The listeners.</param>
        /// <param name="tree">The tree.</param>
        void Walk(IList<IParseTreeListener> listeners, IParseTree tree);

        /// <summary>
        /// Walks the specified tree with the specified listeners.
        /// </summary>
        /// <param name="listeners">The listeners.</param>
        /// <param name="tree">The tree.</param>
        void Walk(IEnumerable<IParseTreeListener> listeners, IParseTree tree);
    }
}
