namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Oracle scanner.
    /// </summary>
    public class OracleScanner : DefaultSqlScanner
    {
    }
}
