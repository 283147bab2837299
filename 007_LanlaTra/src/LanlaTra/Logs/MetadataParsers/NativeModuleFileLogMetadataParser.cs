/*
 * Reads metadata from a native module log name, whose first part only ends with 'NativeModule'. It
 * matches a process id, a three-part date, a time and a rollover counter in that order. If any
 * step fails, including the last write and size lookups on the location, it returns null. The
 * result is tagged 'NativeModule'.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
{
    public class NativeModuleFileLogMetadataParser : INativeModuleFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public NativeModuleFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // Layout: pid at 1, date at 2 to 4, time at 5 and rollover at 6. The name has no app
            // name or platform part, so both are passed as null, and a name needs at least seven
            // parts.
            var DIRTY_nativeModuleIndex = 1;

            if (!_metadataMatcher.TryPid(fileNameParts[DIRTY_nativeModuleIndex++], out var pid))
            {
                return null;
            }

            if (!_metadataMatcher.TryDate(fileNameParts, DIRTY_nativeModuleIndex, out var date))
            {
                return null;
            }

            DIRTY_nativeModuleIndex += 3;

            if (!_metadataMatcher.TryTime(fileNameParts[DIRTY_nativeModuleIndex++], out var time))
            {
                return null;
            }

            if (!_metadataMatcher.TryRolloverCounter(fileNameParts[DIRTY_nativeModuleIndex++], out var rollover))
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
                                   "NativeModule",
                                   appName: null,
                                   platform: null,
                                   timestamp,
                                   rollover,
                                   lastWrite,
                                   size);
        }
    }
}
