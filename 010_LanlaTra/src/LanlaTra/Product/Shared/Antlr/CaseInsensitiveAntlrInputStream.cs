using Antlr4.Runtime;
using JetBrains.Annotations;

namespace LanlaTra.Product.Shared.Antlr
{
	/// <summary>
	/// Input stream that is case insensitive
	/// </summary>
	public class CaseInsensitiveAntlrInputStream: AntlrInputStream
	{
		/// <summary>
		/// Creates a case insensitive input stream
		/// </summary>
		public CaseInsensitiveAntlrInputStream( [NotNull] string s )
		{
			// Upper-casing the whole input before loading lets the grammar match keywords in upper
			// case only, and token text comes out upper-cased too.
			Load( new UppercaseStringReader( s ), 1024, 1024 );
		}
	}
}
