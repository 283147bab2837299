using Antlr4.Runtime;
using Antlr4.Runtime.Misc;

namespace LanlaTra.Antlr
{
	/// <summary>
	/// Utility methods to make working with Antlr less painful
	/// </summary>
	public static class AntlrExtensions
	{
		public static void ApplyTelrarioLoggingConventions(this Lexer lexer)
		{
			// Removes the default console listener so lexer errors go only to the agent log, named
			// after the concrete lexer type.
			lexer.RemoveErrorListeners();

			lexer.AddErrorListener(new AntlerErrorListener<int>(lexer.GetType().Name));
		}

		public static void ApplyTelrarioLoggingConventions(this Parser parser)
		{
			parser.RemoveErrorListeners();

			parser.AddErrorListener(new AntlerErrorListener<IToken>(parser.GetType().Name));
		}

		/// <summary>
		/// Gets the text within the context with all ignored channels included (hidden text), including between tokens.
		/// 
		/// Used to find comments from the original context
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static string GetTextWithIgnoredChannels(this ParserRuleContext context)
		{
			Interval nodeInterval = context.GetNodeInterval();
			// Rejects a missing start index or a stop before the start; b equal to a - 1 is
			// allowed as an empty span.
			if (nodeInterval.a < 0 || nodeInterval.b < nodeInterval.a - 1)
			{
				return "<ERROR>";
			}

			return context.Start.InputStream.GetText(nodeInterval);
		}

		/// <summary>
		/// Return an interval that contains the tokens INCLUDING the hidden channels
		/// </summary>
		/// <param name="context"></param>
		/// <returns></returns>
		public static Interval GetNodeInterval(this ParserRuleContext context)
		{
			var start = context.Start.StartIndex;
			// Uses character indexes of the first and last token, so hidden-channel text between
			// them is included.
			var stop = context.Stop?.StopIndex ?? -2;

			return new Interval(start, stop);
		}
	}
}
