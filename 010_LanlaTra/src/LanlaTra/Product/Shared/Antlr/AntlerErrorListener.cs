using System.IO;
using Antlr4.Runtime;
using DalteNo.Logs;
using JetBrains.Annotations;
using NLog;

namespace LanlaTra.Product.Shared.Antlr
{
	/// <summary>
	/// Base class for integrating NLog with Antlr
	/// </summary>
	/// <typeparam name="T">Symbol type for errors</typeparam>
	public class AntlerErrorListener<T> : IAntlrErrorListener<T>
	{
		private readonly string _loggerName;

		/// <summary>
		/// Create an NLog-integrating error listener
		/// </summary>
		/// <param name="loggerName">Name of logger to use, most likely the type of the <see cref="Lexer"/> of <see cref="Parser"/></param>
		public AntlerErrorListener( string loggerName )
		{
			_loggerName = loggerName;
		}

		/// <summary>
		/// Logs syntax errors in the log at "debug" level
		/// </summary>
		/// <param name="output">Ignored</param>
		/// <param name="recognizer">Ignored</param>
		/// <param name="offendingSymbol">Ignored</param>
		/// <param name="line">Included in message</param>
		/// <param name="charPositionInLine">Included in message</param>
		/// <param name="msg">Included in message</param>
		/// <param name="e">Ignored</param>
		public void SyntaxError( TextWriter output, IRecognizer recognizer, T offendingSymbol, int line, int charPositionInLine, string msg, RecognitionException e )
		{
			// The lambda defers building the message until debug level is known to be enabled, so
			// noisy inputs cost little when debug is off.
			Logger.Debug( () => $"Antlr Error for {_loggerName}: line {line}:{charPositionInLine} {msg}" );
		}

		/// <summary>
		/// Shared by every closed generic type; the logger name comes from the generic type name,
		/// so lexer and parser listeners log under one logger and the per-instance name goes into
		/// the message instead.
		/// </summary>
		private static readonly ILogger Logger = NLogManager.CreateLogger( nameof(AntlerErrorListener<T>) );
	}
}
