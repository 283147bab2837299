/*
 * Extension methods that route ANTLR lexer and parser errors to a logging listener named after the
 * recognizer's type, and that recover a rule's exact source text.
 */
using Antlr4.Runtime;
using Antlr4.Runtime.Misc;

namespace LanlaTra.Antlr
{
	public static class AntlrExtensions
	{
		public static void ApplyTelrarioLoggingConventions(this Lexer lexer)
		{
			// The default console listeners are removed so parse errors go only through the
			// Telrario logging listener.
			lexer.RemoveErrorListeners();
			lexer.AddErrorListener(new AntlerErrorListener<int>(lexer.GetType().Name));
		}

		public static void ApplyTelrarioLoggingConventions(this Parser parser)
		{
			parser.RemoveErrorListeners();
			parser.AddErrorListener(new AntlerErrorListener<IToken>(parser.GetType().Name));
		}

		public static string GetTextWithIgnoredChannels(this ParserRuleContext context)
		{
			var nodeInterval = context.GetNodeInterval();
			// An empty rule, where stop is start minus one, passes and yields an empty string. A
			// missing Stop gives -2, which fails for any start of zero or more. For example, start
			// 5 and stop -2 gives -2 < 4, so the result is "<ERROR>".
			if (nodeInterval.a < 0 || nodeInterval.b < nodeInterval.a - 1) { return "<ERROR>"; }
			// Reading by character range from the input stream keeps hidden-channel text, such as
			// whitespace between tokens, that token-by-token text would drop.
			return context.Start.InputStream.GetText(nodeInterval);
		}

		public static Interval GetNodeInterval(this ParserRuleContext context)
		{
			int startToken = context.Start.StartIndex;
			// Character indexes are used, not token indexes. A null Stop maps to -2 so the caller
			// treats the interval as invalid.
			int stopToken = context.Stop?.StopIndex ?? -2;
			return new Interval(startToken, stopToken);
		}
	}
}
