/*
 * Holds what was learned about one log file: its path, process id, log type, application, user, an
 * id, rollover count, last write time and size. All values are set once in the constructor and
 * only read afterwards.
 */
namespace LanlaTra.Logs
{
    using System;

    public class LogMetadata : ILogMetadata
    {
        public string Location => _location;

        public int? Pid { get; }

        public string LogType { get; }

        public string ApplicationName { get; }

        public string UserName { get; }

        public string UniqueId { get; }

        public int? RolloverCount { get; }

        public DateTimeOffset? LastWrite { get; }

        public long? ByteSize { get; }

        public LogMetadata(string location, int? pid, string logType, string applicationName, string userName, string uniqueId, int? rolloverCount, DateTimeOffset? lastWrite, long? byteSize)
        {
            _location = location;
            Pid = pid;
            LogType = logType;
            ApplicationName = applicationName;
            UserName = userName;
            UniqueId = uniqueId;
            RolloverCount = rolloverCount;
            LastWrite = lastWrite;
            ByteSize = byteSize;
        }

        /// <summary>
        /// Two instances are equal only when every value matches. Strings compare by content. Each
        /// nullable value matches only when both are null or both hold the same value. LastWrite
        /// compares as DateTimeOffset, so two times with different offsets still match when they
        /// name the same instant. Objects of any other type, and null, are never equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var target = obj as LogMetadata;
            if (target == null)
            {
                return false;
            }

            if (Location != target.Location)
            {
                return false;
            }

            if (Pid != target.Pid
                || LogType != target.LogType
                || ApplicationName != target.ApplicationName
                || UserName != target.UserName
                || UniqueId != target.UniqueId
                || RolloverCount != target.RolloverCount
                || LastWrite != target.LastWrite)
            {
                return false;
            }

            return ByteSize == target.ByteSize;
        }

        private readonly string _location;
    }
}
