/*
 * Walks a parse tree once, depth-first, and sends every node to each listener in list order, in
 * place of one walk per listener. Error and terminal nodes get a visit call. Rule nodes get an
 * enter call for each listener, then their children in order, then an exit call for each listener.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime.Tree;

namespace LanlaTra.Antlr
{
    public class ParseTreeWalkerMultiplexer : IParseTreeWalkerMultiplexer
    {
        public virtual void Walk(IEnumerable<IParseTreeListener> listeners, IParseTree tree)
        {
            // Materializing once gives the indexed Count access the recursive walk needs, and
            // stops the sequence from being re-enumerated at every node.
            Walk(listeners.ToList(), tree);
        }

        public virtual void Walk(IList<IParseTreeListener> listeners, IParseTree tree)
        {
            // This check must come before the terminal check, because an ANTLR error node is also
            // a terminal node. Each while loop runs at most once, since it returns after one pass.
            var node = tree as IErrorNode;
            while (node != null)
            {
                for (var i = 0; i < listeners.Count; i++)
                {
                    listeners[i].VisitErrorNode(node);
                }

                return;
            }

            var terminal = tree as ITerminalNode;
            while (terminal != null)
            {
                for (var i = 0; i < listeners.Count; i++)
                {
                    listeners[i].VisitTerminal(terminal);
                }

                return;
            }

            var ruleNode = tree as IRuleNode;
            // A node that is not a rule node is skipped silently.
            if (ruleNode == null) { return; }

            EnterRule(listeners, ruleNode);
            {
                int childCount = ruleNode.ChildCount;
                int number = 0;
                while (number < childCount)
                {
                    Walk(listeners, ruleNode.GetChild(number));
                    number++;
                }
            }

            ExitRule(listeners, ruleNode);
        }

        protected virtual void EnterRule(IList<IParseTreeListener> listeners, IRuleNode rule)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                IParseTreeListener parseTreeListener = listeners[i];
                EnterRule(parseTreeListener, rule);
            }
        }

        protected virtual void ExitRule(IList<IParseTreeListener> listeners, IRuleNode rule)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                IParseTreeListener parseTreeListener = listeners[i];
                ExitRule(parseTreeListener, rule);
            }
        }

        protected virtual void EnterRule(IParseTreeListener listener, IRuleNode rule)
        {
            // The cast throws if a rule node's context is not a ParserRuleContext.
            var parserRuleContext = (Antlr4.Runtime.ParserRuleContext) rule.RuleContext;
            listener.EnterEveryRule(parserRuleContext);
            // The generic EnterEveryRule runs before the rule-specific callback. ExitRule reverses
            // this order, so the callbacks nest like the rules themselves.
            parserRuleContext.EnterRule(listener);
        }

        protected virtual void ExitRule(IParseTreeListener listener, IRuleNode rule)
        {
            var parserRuleContext = (Antlr4.Runtime.ParserRuleContext)rule.RuleContext;
            parserRuleContext.ExitRule(listener);
            listener.ExitEveryRule(parserRuleContext);
        }
    }
}
