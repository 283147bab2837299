/*
 * DB2 scanner that adds nothing to the rules it inherits from DefaultSqlScanner.
 */
namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public class DB2Scanner : DefaultSqlScanner
    {
    }
}
