/*
 * Log metadata entries grouped under one log type, unique id and optional process id; Add puts
 * another entry in.
 */
using System.Collections.Generic;

namespace DalteNo.Logs.Metadata
{
    public interface ILogGroup
    {
        LoggingType LogType { get; }

        string UniqueId { get; }

        public int? Pid { get; }

        IReadOnlyList<ILogMetadata> LogMetadata { get; }

        void Add(ILogMetadata metadata);
    }
}
