namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Uses the default rules unchanged: no backslash escape, doubled single quotes, and no string
    /// escape sequences.
    /// </summary>
    public class OracleScanner : DefaultSqlScanner
    {
    }
}
