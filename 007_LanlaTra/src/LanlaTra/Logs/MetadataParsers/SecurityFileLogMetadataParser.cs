/*
 * Reads metadata from a security log name. It matches one string part, a three-part date, a time
 * and a rollover counter, then reads the last write time and size for the location. Any failure
 * returns null, and the result is tagged 'Security'.
 */
using LanlaTra.Logs.MetadataParsers.Contracts;

namespace LanlaTra.Logs.MetadataParsers
{
    public class SecurityFileLogMetadataParser : ISecurityFileLogMetadataParser
    {
        private readonly IMetadataMatcher _metadataMatcher;

        public SecurityFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // Parts: string at 1, date at 2 to 4, time at 5, rollover at 6. The name carries no
            // process id, so at least seven parts are needed.
            var DIRTY_securityIndex = 1;

            if (!_metadataMatcher.TryString(fileNameParts[DIRTY_securityIndex++], out var appName))
            {
                return null;
            }

            if (!_metadataMatcher.TryDate(fileNameParts, DIRTY_securityIndex, out var date))
            {
                return null;
            }

            DIRTY_securityIndex += 3;

            if (!_metadataMatcher.TryTime(fileNameParts[DIRTY_securityIndex++], out var time))
            {
                return null;
            }

            if (!_metadataMatcher.TryRolloverCounter(fileNameParts[DIRTY_securityIndex++], out var rollover))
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

            // No pid part is read, so pid stays null.
            return new LogMetadata(location,
                                   pid: null,
                                   "Security",
                                   appName: null,
                                   platform: appName,
                                   timestamp,
                                   rollover,
                                   lastWrite,
                                   size);
        }
    }
}
