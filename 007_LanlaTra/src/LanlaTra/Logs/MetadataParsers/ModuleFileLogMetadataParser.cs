/*
 * Reads metadata from a generic module log name, the layout the factory falls back to when the
 * last part is neither 'Findings' nor 'Communication'. Name parts are matched one by one from
 * index 1, and location-based checks for last write time and size run only after all of them
 * succeed. Any failed match returns null. The result is tagged 'Module' and carries a rollover
 * counter.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
{
    public class ModuleFileLogMetadataParser : IModuleFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public ModuleFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // Parts 1 to 3 hold the app name, platform and pid, 4 to 6 the date, 7 the time and 8
            // the rollover counter. A name therefore needs at least nine parts, or the indexed
            // reads throw.
            var DIRTY_moduleIndex = 1;

            if (!_metadataMatcher.TryString(fileNameParts[DIRTY_moduleIndex++], out var appName))
            {
                return null;
            }

            if (!_metadataMatcher.TryString(fileNameParts[DIRTY_moduleIndex++], out var platform))
            {
                return null;
            }

            if (!_metadataMatcher.TryPid(fileNameParts[DIRTY_moduleIndex++], out var pid))
            {
                return null;
            }

            if (!_metadataMatcher.TryDate(fileNameParts, DIRTY_moduleIndex, out var date))
            {
                return null;
            }

            DIRTY_moduleIndex += 3;

            if (!_metadataMatcher.TryTime(fileNameParts[DIRTY_moduleIndex++], out var time))
            {
                return null;
            }

            if (!_metadataMatcher.TryRolloverCounter(fileNameParts[DIRTY_moduleIndex++], out var rollover))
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

            // The time fields are joined with no separators or padding, so a time of 14:05:09
            // gives '1459'.
            var timestamp = string.Format(
                $"{date?.Year}_{date?.Month}_{date?.Day}_{time.Value.Hours}{time.Value.Minutes}{time.Value.Seconds}"
            );

            return new LogMetadata(location,
                                   pid,
                                   "Module",
                                   appName,
                                   platform,
                                   timestamp,
                                   rollover,
                                   lastWrite,
                                   size);
        }
    }
}
