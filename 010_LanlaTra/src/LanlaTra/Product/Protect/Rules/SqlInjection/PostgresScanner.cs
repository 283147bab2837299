namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// https://www.postgresql.org/docs/9.5/sql-syntax-lexical.html
    /// </summary>
    public class PostgresScanner : DefaultSqlScanner
    {
    }
}
