/*
 * Collects log metadata entries that share one log type, unique ID and PID into a single group.
 * The group's key is fixed at construction, either from explicit values or copied from a first
 * entry. Add rejects any entry whose key differs.
 */
using System;
using System.Collections.Generic;

namespace DalteNo.Logs.Metadata
{
    /// <summary>
    /// This represents the structure of a telemetry logging group (similar to a thread).
    /// 
    /// Each unique group should have a unique ID.
    /// </summary>
    public class LogGroup : ILogGroup
    {
        public LoggingType LogType { get; }
        public string UniqueId { get; }
        public int? Pid { get; }

        private readonly List<ILogMetadata> _metadataList = new List<ILogMetadata>();

        public IReadOnlyList<ILogMetadata> LogMetadata
        {
            get
            {
                return _metadataList;
            }
        }

        public LogGroup(LoggingType logType, string uniqueId, int? pid)
        {
            LogType = logType;
            UniqueId = uniqueId;
            Pid = pid;
        }

        /// <summary>
        /// The key is copied from this entry, so the Add call below always passes its match check.
        /// </summary>
        public LogGroup(ILogMetadata metadata)
            : this(metadata.LogType, metadata.UniqueId, metadata.Pid)
        {
            Add(metadata);
        }

        public void Add(ILogMetadata metadata)
        {
            // PID is nullable, so two null PIDs match but null never matches a value; unique IDs
            // compare ordinally and case-sensitively.
            if (LogType != metadata.LogType || UniqueId != metadata.UniqueId || Pid != metadata.Pid)
            {
                throw new ArgumentException(
                    $"Group log type '{LogType}', unique ID '{UniqueId}', or PID '{Pid}' does not match metadata log type '{metadata.LogType}', unique ID '{metadata.UniqueId}', PID '{metadata.Pid}'.",
                    nameof(metadata));
            }

            _metadataList.Add(metadata);
        }
    }
}
