/*
 * Scans DB2 queries with the default scanner's quoting rules unchanged.
 */
namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class DB2Scanner : DefaultSqlScanner
    {
    }
}
