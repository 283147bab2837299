namespace LanlaTra.SqlParsers
{
    public enum QueryType
    {
        Read,
        Write,
        Unsupported
    }
}
