/*
 * Has a Configure step and a hook for issued queries, which receives the database type and the
 * command text.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    public interface ISemanticSqlRulesProcessor
    {
        void Configure();

        void OnDatabaseQueryIssued(DatabaseType dbType, string commandText);
    }
}
