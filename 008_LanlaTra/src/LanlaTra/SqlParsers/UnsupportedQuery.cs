/*
 * A QueryInfo whose Type is set to Unsupported when it is constructed.
 */
using LanlaTra.AspNet.Assess.DataFlow.PersistentXSS.SqlParsers;


namespace LanlaTra.SqlParsers
{
    public class UnsupportedQuery : QueryInfo
    {
        public UnsupportedQuery()
        {
            this.Type = QueryType.Unsupported;
        }
    }
}
