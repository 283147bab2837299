using System.IO;
using JetBrains.Annotations;

namespace LanlaTra.Product.Shared.Antlr
{
	public class UppercaseStringReader : StringReader
	{
		/// <summary>
		/// ToUpper follows the current culture, so the mapping of some letters depends on the
		/// machine locale.
		/// </summary>
		public UppercaseStringReader( [NotNull] string s ) : base( s.ToUpper() )
		{
		}
	}
}
