/*
 * Tokenizes a command into a list of ints; Tokenize takes no input, so the command must come from
 * the implementation's own state.
 */
using System.Collections.Generic;

namespace LanlaTra.Product.Protect.Rules.CmdInjection
{
	public interface ICommandTokenizer
	{
		List<int> Tokenize();
	}
}
