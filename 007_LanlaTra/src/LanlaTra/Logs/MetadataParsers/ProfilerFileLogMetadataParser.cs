/*
 * Reads metadata from a profiler log name. It matches the app name, process id, a three-part date,
 * a time and a rollover counter from index 1 onward, then reads the last write time and size for
 * the location. The first failing step returns null. The result is tagged 'Profiler' and has no
 * platform.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
{
    public class ProfilerFileLogMetadataParser : IProfilerFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public ProfilerFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // Parts: app name at 1, pid at 2, date at 3 to 5, time at 6, rollover at 7. Compared
            // with the module layout, the platform part is missing, so every later part shifts
            // down by one.
            var DIRTY_profilerIndex = 1;

            if (!_metadataMatcher.TryString(fileNameParts[DIRTY_profilerIndex++], out var appName))
            {
                return null;
            }

            if (!_metadataMatcher.TryPid(fileNameParts[DIRTY_profilerIndex++], out var pid))
            {
                return null;
            }

            if (!_metadataMatcher.TryDate(fileNameParts, DIRTY_profilerIndex, out var date))
            {
                return null;
            }

            DIRTY_profilerIndex += 3;

            if (!_metadataMatcher.TryTime(fileNameParts[DIRTY_profilerIndex++], out var time))
            {
                return null;
            }

            if (!_metadataMatcher.TryRolloverCounter(fileNameParts[DIRTY_profilerIndex++], out var rollover))
            {
                return null;
            }

            if (!_metadataMatcher.TryLastWrite(location, out var lastWrite))
            {
                return null;
            }

            if (!_metadataMatcher.TryFileSize(location, out var size))
            {
                return null;
            }

            var timestamp = string.Format(
                $"{date?.Year}_{date?.Month}_{date?.Day}_{time.Value.Hours}{time.Value.Minutes}{time.Value.Seconds}"
            );

            return new LogMetadata(location,
                                   pid,
                                   "Profiler",
                                   appName,
                                   platform: null,
                                   timestamp,
                                   rollover,
                                   lastWrite,
                                   size);
        }
    }
}
