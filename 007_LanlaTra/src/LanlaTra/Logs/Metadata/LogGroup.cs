/*
 * Holds the metadata of logs that share one key made of log type, unique ID and PID. The key is
 * fixed at construction, and Add refuses any metadata whose key differs.
 */
using DalteNo.Logs;
using System;
using System.Collections.Generic;

namespace LanlaTra.Logs.Metadata
{
    public class LogGroup : ILogGroup
    {
        public IReadOnlyList<ILogMetadata> LogMetadata => _metadataList;

        public LoggingType LogType { get; }

        public string UniqueId { get; }

        public int? Pid { get; }

        private readonly List<ILogMetadata> _metadataList = new List<ILogMetadata>();

        public LogGroup(LoggingType logType, string uniqueId, int? pid)
        {
            LogType = logType;
            UniqueId = uniqueId;
            Pid = pid;
        }

        /// <summary>
        /// Takes its key from the first metadata and then adds that metadata, so a group built this
        /// way is never empty.
        /// </summary>
        public LogGroup(ILogMetadata metadata) : this(metadata.LogType, metadata.UniqueId, metadata.Pid)
        {
            Add(metadata);
        }

        public void Add(ILogMetadata metadata)
        {
            // Null unique IDs compare equal to each other, and so do null PIDs. A null value never
            // equals a set one.
            if (LogType != metadata.LogType ||
                UniqueId != metadata.UniqueId ||
                Pid != metadata.Pid)
            {
                throw new ArgumentException(string.Format("Group log type '{0}', unique ID '{1}', or PID '{2}' does not match metadata log type '{3}', unique ID '{4}', PID '{5}'.",
                    LogType, UniqueId, Pid, metadata.LogType, metadata.UniqueId, metadata.Pid),
                    nameof(metadata));
            }

            _metadataList.Add(metadata);
        }
    }
}
