/*
 * Classifies a query as a read, a write or unsupported.
 */
namespace LanlaTra.SqlParsers
{
    public enum QueryType
    {
        Read,
        Write,
        Unsupported
    }
}
