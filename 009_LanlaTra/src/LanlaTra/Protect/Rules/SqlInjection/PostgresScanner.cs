namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Postgres scanner is currently the same as the default scanner, because we are still assessing
    /// which additional features of Postgres syntax we should implement.
    /// </summary>
    public class PostgresScanner : DefaultSqlScanner
    {
    }
}
