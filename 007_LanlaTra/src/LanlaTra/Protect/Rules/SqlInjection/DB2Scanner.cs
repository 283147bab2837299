/*
 * A DB2 scanner that uses DefaultSqlScanner's dialect rules unchanged.
 */
namespace LanlaTra.Protect.Rules.SqlInjection
{
    public class DB2Scanner : DefaultSqlScanner
    {
    }
}
