/*
 * Lists the files at the top level of a directory and splits each file name, without its
 * extension, on underscores. The parser factory picks a parser for those parts, and every non-null
 * result is added to a group collection. The collection merges entries that share a log type,
 * unique ID and PID. Cancellation is checked before each file, so a cancelled token stops the scan
 * with an exception rather than returning partial results.
 */
using System;
using System.IO;
using DalteNo.Wrappers;
using DalteNo.Logs.Metadata;
using DalteNo.Logs.Metadata.Parsers;

namespace LanlaTra.Logs.Metadata
{
    public class FileLogMetadataProvider : ILogMetadataProvider
    {
        private readonly IDirectoryWrap _directoryWrap;
        private readonly IFileLogMetadataParserFactory _fileLogMetadataParserFactory;

        public FileLogMetadataProvider(
            IDirectoryWrap directoryWrap,
            IFileLogMetadataParserFactory fileLogMetadataParserFactory)
        {
            _directoryWrap = directoryWrap;
            _fileLogMetadataParserFactory = fileLogMetadataParserFactory;
        }

        /// <summary>
        /// Parses and returns log metadata.
        /// </summary>
        public ILogGroupCollection GetLogMetadata(string location, System.Threading.CancellationToken cancellationToken = default)
        {
            var logGroupCollection = new LogGroupCollection();

            // The "*.*" pattern with TopDirectoryOnly takes every file in the folder itself and
            // none from its subfolders.
            var filePaths = _directoryWrap.GetFiles(location, "*.*", SearchOption.TopDirectoryOnly);

            for (var i = 0; i < filePaths.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // For example, "1234_Security_abc.log" becomes ["1234", "Security", "abc"].
                var fileNameParts = Path.GetFileNameWithoutExtension(filePaths[i]).Split('_');

                var metadata = _fileLogMetadataParserFactory.Create(fileNameParts)
                    .Parse(filePaths[i], fileNameParts);

                // Null means the chosen parser rejected the file, so the file is skipped.
                if (metadata != null)
                {
                    logGroupCollection.Add(metadata);
                }
            }

            return logGroupCollection;
        }
    }
}
