/*
 * Declares deciding, from a log group, which log metadata entries to return as a list.
 */
namespace LanlaTra.Logs.Upkeep
{
    using System.Collections.Generic;
    using DalteNo.Logs.Metadata;

    public interface ICriteriaDecider
    {
        IList<ILogMetadata> DecideFate(ILogGroup logGroup);
    }    
}
