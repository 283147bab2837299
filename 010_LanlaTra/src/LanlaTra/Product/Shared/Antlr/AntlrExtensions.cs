/*
 * Extension methods that route Antlr lexer and parser errors into the NLog-based listener and turn
 * parse contexts, token streams and parsers into text. The logging conventions are meant to be
 * applied to a recognizer before it runs. GetDebugText relies on GetTokens, and
 * GetTextWithIgnoredChannels relies on GetNodeInterval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Antlr4.Runtime;
using JetBrains.Annotations;
using NotNullAttribute = JetBrains.Annotations.NotNullAttribute;
using Interval = Antlr4.Runtime.Misc.Interval;

namespace LanlaTra.Product.Shared.Antlr
{
	public static class AntlrExtensions
	{
		public static void ApplyTelrarioLoggingConventions( [NotNull] this Lexer lexer )
		{
			// Clears every listener already registered, so errors reach only the logging listener
			// added next.
			lexer.RemoveErrorListeners();

			lexer.AddErrorListener( new AntlerErrorListener<int>( lexer.GetType().Name ) );
		}

		public static void ApplyTelrarioLoggingConventions( [NotNull] this Parser parser )
		{
			parser.RemoveErrorListeners();

			parser.AddErrorListener( new AntlerErrorListener<IToken>( parser.GetType().Name ) );
		}

		/// <summary>
		/// Gets the text with ignored channel tokens like whitespace, comments
		/// </summary>
		public static string GetTextWithIgnoredChannels( [NotNull] this ParserRuleContext context )
		{
			var interval = context.GetNodeInterval();

			// An interval with b equal to a - 1 is empty and still valid, so it yields an empty
			// string; anything lower, or a missing start token, yields the marker.
			if ( interval.a < 0 || (interval.b < interval.a - 1) )
			{
				return "<ERROR>";
			}

			return context.Start.InputStream.GetText( interval );
		}

		public static Interval GetNodeInterval( [NotNull] this ParserRuleContext context )
		{
			// When there is no stop token, the stop falls back to the start, so a start at index
			// 10 gives the interval 10..10.
			var start = context.Start?.StartIndex ?? -1;
			var stop = context.Stop?.StopIndex;
			return new Interval( start, stop ?? start );
		}

		public static string GetDebugText( [NotNull] this Parser parser )
		{
			var sb = new StringBuilder();

			try
			{
				foreach ( var token in GetTokens( parser.TokenStream ) )
				{
					// The token type is mapped back to its vocabulary name, and First throws if no
					// name matches; the catch below then ends the listing with an error marker.
					// For example, the name 'select' is written as select, and ID is written as
					// $ID$.
					var text = parser.TokenTypeMap.First( x => x.Value == token.Type ).Key;
					if ( text.StartsWith( "'" ) )
					{
						if ( text.EndsWith( "'" ) )
						{
							sb.Append( text.Substring( 1, text.Length - 2 ) ).Append( " " );
							continue;
						}
					}
					else if ( text == "EOF" )
					{
						sb.Append( "EOF" );
						continue;
					}

					sb.Append( "$" ).Append( text ).Append( "$" ).Append( " " );
				}
			}
			catch ( Exception ex )
			{
				sb.Append( "<ERROR '" ).Append( ex.GetType() ).Append( "'>" );
			}

			if ( parser.NumberOfSyntaxErrors > 0 )
			{
				sb.Append( " <SYNTAX ERRORS COUNT=" ).Append( parser.NumberOfSyntaxErrors ).Append( ">" );
			}

			sb.Append( " <PARSER TYPE='" ).Append( parser.GetType().Name ).Append( "'>" );

			return sb.ToString();
		}

		/// <summary>
		/// Get all the tokens from the token stream
		/// </summary>
		public static IEnumerable<IToken> GetTokens( [NotNull] this ITokenStream tokenStream )
		{
			// Reads by index from 0 to Size - 1.
			for ( var i = 0; i < tokenStream.Size; i++ )
			{
				yield return tokenStream.Get( i );
			}
		}
	}
}
