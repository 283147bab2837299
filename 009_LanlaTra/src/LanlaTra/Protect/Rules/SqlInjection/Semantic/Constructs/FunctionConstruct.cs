/*
 * Describes a SQL function reference by its name, its schema, database and server parts, and its
 * FindingContext.
 */
using System.Collections.Generic;
using LanlaTra.Protect.Rules.SqlInjection.Semantic.Models;

namespace LanlaTra.Protect.Rules.SqlInjection.Semantic.Constructs
{
    public class FunctionConstruct : ISqlConstruct
    {
        public FindingContext Context { get; set; }

        public string FunctionName { get; set; }

        public string SchemaName { get; set; }

        public string DatabaseName { get; set; }

        public string ServerName { get; set; }

        /// <summary>
        /// Starts as an empty HashSet, so a trait equal to one already held is kept only once.
        /// </summary>
        public ICollection<FunctionTrait> Traits { get; set; } = new HashSet<FunctionTrait>();
    }
}
