using Antlr4.Runtime.Tree;
using JetBrains.Annotations;

namespace LanlaTra.Product.Shared.Antlr
{
	/// <summary>
	/// Parse tree along with metadata about the SQL operation itself
	/// </summary>
	/// <param name="ParseTree">Actually parsed tree</param>
	/// <param name="Context">Name of context (i.e. SQL class name, mongo class name, source file name)</param>
	public record ParseTreeWithContext( [NotNull] IParseTree ParseTree, string Context );
}
