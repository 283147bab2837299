/*
 * Reads a communication log's name parts in a fixed order after part 0: application, user, process
 * id, three date parts, then time. It then looks up the file's last write time and size. It
 * returns null at the first check that fails, and otherwise builds a LogMetadata of type
 * "Communication".
 */
namespace LanlaTra.Logs.MetadataParsers
{
    /// <summary>
    /// Parses information out of a communication log.
    /// </summary>
    public class CommunicationFileLogMetadataParser : ICommunicationFileLogMetadataParser
    {
        public CommunicationFileLogMetadataParser(IMetadataMatcher metadataMatcher)
        {
            _metadataMatcher = metadataMatcher;
        }

        public ILogMetadata Parse(string location, string[] fileNameParts)
        {
            // Part 0 is not read; the index advances past each part as it is checked.
            var currentMetadataIndex = 1;
            if (!_metadataMatcher.TryString(fileNameParts[currentMetadataIndex++], out var applicationName))
            {
                return null;
            }
            if (!_metadataMatcher.TryString(fileNameParts[currentMetadataIndex++], out var userName))
            {
                return null;
            }
            if (!_metadataMatcher.TryPid(fileNameParts[currentMetadataIndex++], out var pid))
            {
                return null;
            }
            if (!_metadataMatcher.TryDate(fileNameParts, currentMetadataIndex, out var date))
            {
                return null;
            }
            // Steps over the three date parts so the time is read from part 7.
            currentMetadataIndex += 3;
            if (!_metadataMatcher.TryTime(fileNameParts[currentMetadataIndex++], out var timeOfDay))
            {
                return null;
            }
            if (!_metadataMatcher.TryLastWrite(location, out var lastWrite))
            {
                return null;
            }
            if (!_metadataMatcher.TryFileSize(location, out var byteSize))
            {
                return null;
            }

            // Date and time numbers are written without zero padding. For example, month 3, day 5
            // at 09:05:03 gives "_3_5_953" after the year.
            var uniqueId = $"{date?.Year}_{date?.Month}_{date?.Day}_{timeOfDay.Value.Hours}{timeOfDay.Value.Minutes}{timeOfDay.Value.Seconds}";

            // Communication logs carry no rollover count.
            return new LogMetadata(location, pid, "Communication", applicationName, userName, uniqueId, null, lastWrite, byteSize);
        }

        private readonly IMetadataMatcher _metadataMatcher;
    }
}
