using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;

namespace LanlaTra.Protect.Rules.SqlInjection
{
    /// <summary>
    /// Scans the query for SQL injections. This is intended to be this application platform's implementation at Default
    /// that does not require special escape character or string handling.
    /// </summary>
    public class DB2Scanner : DefaultSqlScanner
    {

    }
}
