using Antlr4.Runtime.Tree;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Antlr
{
    /// <summary>
    /// Walks a tree using the supplied listeners all at once.  
    /// </summary>
    /// <remarks>
    /// Copied and modified from <see cref="ParseTreeWalker" />
    /// Can't use that class because it explicitly takes a list of <see cref="IAntlrErrorListener"/> and we want to pass a list of <see cref="IParseTreeListener"/>
    /// </remarks>
    public class ParseTreeWalkerMultiplexer: IParseTreeWalkerMultiplexer
    {
        public virtual void Walk(IEnumerable<IParseTreeListener> listeners, IParseTree tree)
        {
            // Materializes the sequence once so each node can iterate the listeners by index.
            Walk(listeners.ToList(), tree);
        }

        /// <summary>
        /// Performs a walk on the given parse tree starting at the root and going down recursively
        /// with depth-first search. On each node, <see cref="IParseTreeWalkerMultiplexer.EnterRule"/> is called before
        /// recursively walking down into child nodes, then
        /// <see cref="IParseTreeWalkerMultiplexer.ExitRule"/> is called after the recursive call to wind up.
        /// </summary>
        /// <param name="listeners"> The listeners used for the walk. </param>
        /// <param name="tree"> The parse tree to walk. </param>
        public virtual void Walk(IList<IParseTreeListener> listeners, IParseTree tree)
        {
            var errorNode = tree as IErrorNode;
            if (errorNode != null)
            {
                // Every listener sees each node before the walk moves on, so listeners observe
                // nodes in the same order.
                for (var i = 0; i < listeners.Count; i++)
                {
                    listeners[i].VisitErrorNode(errorNode);
                }

            }
            else
            {
                var node = tree as ITerminalNode;
                if (node != null)
                {
                    for (var i = 0; i < listeners.Count; i++)
                    {
                        listeners[i].VisitTerminal(node);
                    }

                }
                else
                {
                    var r = tree as IRuleNode;
                    if (r != null)
                    {
                        // Enter events for all listeners fire before any child is visited, and
                        // exit events after all children.
                        EnterRule(listeners, r);
                        int n = r.ChildCount;
                        for (int i = 0; i < n; i++)
                        {
                            Walk(listeners, r.GetChild(i));
                        }

                        ExitRule(listeners, r);
                    }
                }
            }
        }

        /// <summary>
        /// Enters a grammar rule by first triggering the generic event <see cref="IParseTreeListener.EnterEveryRule"/>
        /// then by triggering the event specific to the given parse tree node </summary>
        /// <param name="listeners"></param>
        /// <param name="rule"> The parse tree node representing the rule being entered </param>
        protected virtual void EnterRule(IList<IParseTreeListener> listeners, IRuleNode rule)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                var listener = listeners[i];
                EnterRule(listener, rule);
            }
        }

        /// <summary>
        /// Exits a grammar rule by first triggering the event-specific event <see cref="IParseTreeListener.ExitRule"/>
        /// then by triggering the generic event <see cref="IParseTreeListener.ExitRule"/>.
        /// </summary>
        /// <param name="listeners"></param>
        /// <param name="rule"> The parse tree node representing the rule being exited </param>
        protected virtual void ExitRule(IList<IParseTreeListener> listeners, IRuleNode rule)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                var listener = listeners[i];
                ExitRule(listener, rule);
            }
        }

        protected virtual void EnterRule(IParseTreeListener listener, IRuleNode rule)
        {
            var ctx = (Antlr4.Runtime.ParserRuleContext)rule.RuleContext;
            // Generic enter comes before the rule-specific enter; exit reverses that order so the
            // events nest.
            listener.EnterEveryRule(ctx);
            ctx.EnterRule(listener);
        }

        protected virtual void ExitRule(IParseTreeListener listener, IRuleNode rule)
        {
            var ctx = (Antlr4.Runtime.ParserRuleContext)rule.RuleContext;
            ctx.ExitRule(listener);
            listener.ExitEveryRule(ctx);
        }
    }
}
