using System.Collections.Generic;
using LanlaTra.Product.Shared.Antlr;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic.Dialects
{
    /// <summary>
    /// Represents a SQL dialect whose constructs are walkable by an Antlr client.
    /// </summary>
    public interface ISqlSemanticDialect
    {
        /// <summary>
        /// Type of the database that uses this dialect.
        /// </summary>
        DatabaseType DatabaseType { get; }

        /// <summary>
        /// Creates a <see cref="ParseTreeWithContext"/> instance from the particular <paramref name="sql" />.
        /// </summary>
        /// <param name="sql">SQL command that's inspected.</param>
        /// <returns>ParseTreeWithContext instance.</returns>
        ParseTreeWithContext CreateParseTree(string sql);

        /// <summary>
        /// Creates <see cref="ISemanticSqlListener"/> instances incorporated in this dialect.
        /// </summary>
        /// <returns>Enumerable of <see cref="ISemanticSqlListener"/> instances.</returns>
        IEnumerable<ISemanticSqlListener> CreateListeners();
    }
}
