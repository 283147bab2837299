/*
 * Walks a parse tree depth-first in a single pass and hands each node to every listener in list
 * order. At a rule node, all listeners enter the rule, then its children are walked recursively,
 * then all listeners exit the rule. The virtual members let subclasses change how each step is
 * dispatched.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Antlr4.Runtime.Tree;
using JetBrains.Annotations;

namespace LanlaTra.Product.Shared.Antlr
{
	public class ParseTreeWalkerMultiplexer: IParseTreeWalkerMultiplexer
	{
		public virtual void Walk( IEnumerable<IParseTreeListener> listeners, IParseTree tree )
		{
			// Materializes the sequence once, so every node walked later works on the same indexed
			// list instead of enumerating the source again.
			Walk( listeners.ToList(), tree );
		}

		public virtual void Walk( IList<IParseTreeListener> listeners, IParseTree tree )
		{
			switch ( tree )
			{
				// Error nodes must be matched before terminal nodes because an Antlr error node is
				// also a terminal node, and the terminal case would otherwise catch it.
				case IErrorNode node:
				{
					for ( var listenerIndex = 0; listenerIndex < listeners.Count; listenerIndex++ )
					{
						listeners[ listenerIndex ].VisitErrorNode( node );
					}

					return;
				}
				case ITerminalNode node:
				{
					for ( var listenerIndex = 0; listenerIndex < listeners.Count; listenerIndex++ )
					{
						listeners[ listenerIndex ].VisitTerminal( node );
					}

					return;
				}
				// Recursion depth equals the depth of the tree.
				case IRuleNode ruleNode:
				{
					this.EnterRule( listeners, ruleNode );

					var childCount = ruleNode.ChildCount;
					for ( int i = 0; i < childCount; i++ )
					{
						this.Walk( listeners, ruleNode.GetChild( i ) );
					}

					this.ExitRule( listeners, ruleNode );
					return;
				}
			}
		}

		protected virtual void EnterRule( [NotNull] IList<IParseTreeListener> listeners, [NotNull] IRuleNode rule )
		{
			for ( var listenerIndex = 0; listenerIndex < listeners.Count; listenerIndex++ )
			{
				var listener = listeners[ listenerIndex ];
				this.EnterRule( listener, rule );
			}
		}

		protected virtual void ExitRule( [NotNull] IList<IParseTreeListener> listeners, [NotNull] IRuleNode rule )
		{
			for ( var listenerIndex = 0; listenerIndex < listeners.Count; listenerIndex++ )
			{
				var listener = listeners[ listenerIndex ];
				this.ExitRule( listener, rule );
			}
		}

		protected virtual void EnterRule( [NotNull] IParseTreeListener listener, [NotNull] IRuleNode rule )
		{
			// The cast throws if the rule's context is not a ParserRuleContext.
			ParserRuleContext ctx = (ParserRuleContext)rule.RuleContext;
			ctx.EnterRule( listener );
			listener.EnterEveryRule( ctx );
		}

		protected virtual void ExitRule( [NotNull] IParseTreeListener listener, [NotNull] IRuleNode rule )
		{
			ParserRuleContext ctx = (ParserRuleContext)rule.RuleContext;
			// Exit runs in the reverse order of enter, so the generic hook wraps the rule-specific
			// one on both sides.
			listener.ExitEveryRule( ctx );
			ctx.ExitRule( listener );
		}
	}
}
