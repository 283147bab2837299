using System;
using LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Models;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    /// <summary>
    /// Represents an SQL analyzer which can be used to determine whether a particular input
    /// is an SQL-Injection attack.
    /// </summary>
    public interface ISemanticSqlAnalyzer
    {
        /// <summary>
        /// Walks an <paramref name="input"/> in order to gather semantic information.
        /// </summary>
        /// <param name="input">SQL query to walk and extract information from.</param>
        /// <param name="type">Type of database that's being used.</param>
        /// <returns>
        /// A <see cref="SemanticSqlAnalysisOutcome"/> which encapsulates gathered semantic information
        /// and its status.
        /// </returns>
        SemanticSqlAnalysisOutcome Walk(
            string input,
            DatabaseType type
        );
    }
}
