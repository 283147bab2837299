using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// An alias for <see cref="IProtectRule"/> that observes SQL Injection attacks.
    /// </summary>
    public interface ISqlInjectionInputTracingProtectRule : IConfigurableProtectRule
    {
        /// <summary>
        /// Called immediately before a query to the database is issued.
        /// </summary>
        /// <param name="type"><see cref="DatabaseType"/> of the database.</param>
        /// <param name="query">Query string that will be executed.</param>
        void OnDatabaseQueryIssued(DatabaseType type, string query);
    }
}
