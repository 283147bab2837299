/*
 * Inherits every DefaultSqlScanner rule unchanged and adds no overrides.
 */
using LanlaTra.Product.Protect.Rules.SqlInjection;

namespace LanlaTra.Product.Protect.Rules.SqlInjection
{
    public class DB2Scanner : DefaultSqlScanner
    {
    }
}
