/*
 * Enumerable, counted collection of log groups; Add takes a single metadata entry, not a group.
 */
using System.Collections;
using System.Collections.Generic;

namespace DalteNo.Logs.Metadata
{
    public interface ILogGroupCollection : IEnumerable<ILogGroup>
    {
        int Count { get; }

        void Add(ILogMetadata metadata);
    }
}
