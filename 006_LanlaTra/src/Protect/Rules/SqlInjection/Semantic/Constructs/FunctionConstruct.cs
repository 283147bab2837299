/*
 * Describes a function, procedure or command found in a SQL query. It holds the name parts and a
 * set of traits that listeners flag on it.
 */
namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    using System.Collections.Generic;
    using Models;

    public class FunctionConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public string FunctionName { get; set; }

        public string SchemaName { get; set; }

        public string DatabaseName { get; set; }

        public string ServerName { get; set; }

        /// <summary>
        /// Starts as an empty HashSet, so listeners can add traits right away, and adding the same
        /// trait twice keeps only one entry.
        /// </summary>
        public ICollection<FunctionTrait> Traits { get; set; } = new HashSet<FunctionTrait>();
    }
}
