/*
 * Walks a parse tree depth-first, notifying every listener at each node in list order, so several
 * listeners share one traversal. Each rule node gets enter calls, then its children in order, then
 * exit calls. Terminal and error nodes get a single visit, and nodes of any other kind are
 * skipped.
 */
#nullable enable
namespace LanlaTra.Product.Shared.Antlr
{
    using System.Collections.Generic;
    using System.Linq;

    using global::Antlr4.Runtime.Tree;

    /// <summary>
    /// Allows multiple parse tree listeners to be visited with a single pass of the parse tree. This allows reuse of the parse tree across multiple listeners.
    /// </summary>
    public class ParseTreeWalkerMultiplexer : IParseTreeWalkerMultiplexer
    {
        public virtual void Walk(IEnumerable<IParseTreeListener> listeners, IParseTree tree)
        {
            // Building the list once means the sequence is not enumerated again at every node of
            // the recursive walk.
            this.Walk(listeners.ToList(), tree);
        }

        public virtual void Walk(IList<IParseTreeListener> listeners, IParseTree tree)
        {
            // Error nodes are tested before terminals because an ANTLR error node is also a
            // terminal node and would otherwise receive VisitTerminal.
            if (tree is IErrorNode errorNode)
            {
                for (int i = 0; i < listeners.Count; i++)
                {
                    listeners[i].VisitErrorNode(errorNode);
                }
            }
            else if (tree is ITerminalNode terminalNode)
            {
                for (int i = 0; i < listeners.Count; i++)
                {
                    listeners[i].VisitTerminal(terminalNode);
                }
            }
            else if (tree is IRuleNode node)
            {
                this.EnterRule(listeners, node);
                var childCount = node.ChildCount;
                for (int i = 0; i < childCount; i++)
                {
                    this.Walk(listeners, node.GetChild(i));
                }
                this.ExitRule(listeners, node);
            }
        }

        protected virtual void EnterRule(IList<IParseTreeListener> listeners, IRuleNode rule)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                this.EnterRule(listeners[i], rule);
            }
        }

        protected virtual void ExitRule(IList<IParseTreeListener> listeners, IRuleNode rule)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                this.ExitRule(listeners[i], rule);
            }
        }

        protected virtual void EnterRule(IParseTreeListener listener, IRuleNode rule)
        {
            // This assumes the rule context is a ParserRuleContext, as generated parsers produce;
            // any other type makes the cast throw.
            var ctx = (global::Antlr4.Runtime.ParserRuleContext)rule.RuleContext;
            // The generic enter call comes before the rule-specific one, and exit reverses that
            // order. This matches ANTLR's own walker, so listeners see properly nested calls.
            listener.EnterEveryRule(ctx);
            ctx.EnterRule(listener);
        }

        protected virtual void ExitRule(IParseTreeListener listener, IRuleNode rule)
        {
            var ctx = (global::Antlr4.Runtime.ParserRuleContext)rule.RuleContext;
            ctx.ExitRule(listener);
            listener.ExitEveryRule(ctx);
        }
    }
}
