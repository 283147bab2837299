/*
 * Declares a configurable rule told when a database query is issued, with the database type and
 * the query text.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public interface ISqlInjectionInputTracingProtectRule : IConfigurableProtectRule
    {
        void OnDatabaseQueryIssued(DatabaseType type, string query);
    }
}
