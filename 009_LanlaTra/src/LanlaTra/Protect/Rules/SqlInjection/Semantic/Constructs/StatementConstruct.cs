/*
 * Marks a SQL statement by its Index and the FindingContext where it was found.
 */
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class StatementConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public int Index { get; set; }
    }
}
