using System.IO;
using JetBrains.Annotations;

namespace LanlaTra.Product.Shared.Antlr
{
	public class UppercaseStringReader : StringReader
	{
		/// <summary>
		/// ToUpperInvariant ignores the current culture, so the mapping of letters does not depend on the
		/// machine locale.
		/// </summary>
		public UppercaseStringReader( [NotNull] string s ) : base( s.ToUpperInvariant() )
		{
		}
	}
}
