/*
 * Picks the matching metadata entries out of one log group.
 */
using System.Collections.Generic;

namespace DalteNo.Logs.Metadata.Filters
{
    public interface ILogGroupFilter
    {
        IEnumerable<ILogMetadata> FindMatches(ILogGroup logGroup);
    }
}
