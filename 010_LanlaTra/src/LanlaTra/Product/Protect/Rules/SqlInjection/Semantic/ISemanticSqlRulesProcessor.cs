using LanlaTra.Plugins.Rasp;
namespace LanlaTra.Product.Protect.Rules.SqlInjection.Semantic
{
    /// <summary>
    /// A rule that inspects SQL queries semantically.
    /// </summary>
    public interface ISemanticSqlRulesProcessor
    {
        /// <summary>
        /// Performs rule configuration and initialization of internal state.
        /// </summary>
        void Configure();

        /// <summary>
        /// Performs rule analysis of the particular <paramref name="commandText"/>.
        /// </summary>
        /// <param name="dbType">Database type which is used to issue <paramref name="commandText"/>.</param>
        /// <param name="commandText">Command text which is targeted for analysis.</param>
        void OnDatabaseQueryIssued(
            DatabaseType dbType,
            string commandText
        );
    }
}
