/*
 * Reads metadata from a findings module log name, walking the name parts from index 1 in a fixed
 * order: app name, platform, process id, a date spread over three parts, then a time. Unlike the
 * generic module layout it reads no rollover counter. Once the name parts match, the last write
 * time and size are read for the location, and a LogMetadata tagged 'Findings' is returned. The
 * first step that fails makes the whole parse return null.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
{
    public class FindingsFileLogMetadataParser : IFindingsFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public FindingsFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // Index 0 holds the 'Module' prefix the factory already checked. If the name has too
            // few parts, the direct array reads throw IndexOutOfRangeException instead of
            // returning null.
            var DIRTY_findingsIndex = 1;

            if (!_metadataMatcher.TryString(fileNameParts[DIRTY_findingsIndex++], out var appName))
            {
                return null;
            }

            if (!_metadataMatcher.TryString(fileNameParts[DIRTY_findingsIndex++], out var platform))
            {
                return null;
            }

            if (!_metadataMatcher.TryPid(fileNameParts[DIRTY_findingsIndex++], out var pid))
            {
                return null;
            }

            if (!_metadataMatcher.TryDate(fileNameParts, DIRTY_findingsIndex, out var date))
            {
                return null;
            }

            // TryDate is given the array and the start index, so its three date parts are skipped
            // here, which puts the time at index 7.
            DIRTY_findingsIndex += 3;

            if (!_metadataMatcher.TryTime(fileNameParts[DIRTY_findingsIndex++], out var time))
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
                                   "Findings",
                                   appName,
                                   platform,
                                   timestamp,
                                   rollover: null,
                                   lastWrite,
                                   size);
        }
    }
}
