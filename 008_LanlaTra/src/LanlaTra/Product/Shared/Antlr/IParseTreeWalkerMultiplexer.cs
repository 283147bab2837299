using System.Collections.Generic;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Product.Shared.Antlr
{

    /// <summary>
    /// Walk parse tree with listeners that is specified.
    /// This is different than regular antlr implementation as:
    /// Normal way of listener registration is via: http://www.antlr.org/api/Java/org/antlr/v4/runtime/tree/ParseTreeWalker.html
    /// In this case, we use multiple listeners and iterate with those.
    /// </summary>
    public interface IParseTreeWalkerMultiplexer
    {
        /// <summary>
        /// Walks the tree once and calls every listener at each node.
        /// </summary>
        void Walk(IList<IParseTreeListener> listeners, IParseTree tree);
        void Walk(IEnumerable<IParseTreeListener> listeners, IParseTree tree);
    }
}
