/*
 * Builds metadata for each file directly inside the given folder, without searching subfolders. It
 * splits the file name, minus its extension, on underscores and lets the factory pick a parser
 * from those same parts. That parser then reads the path and parts. Files whose parser returns
 * null are left out, so the returned array holds only files that parsed.
 */
namespace LanlaTra.Logs
{
    using DalteNo.Wrappers;
    using LanlaTra.Logs.MetadataParsers;
    using System.Collections.Generic;
    using System.IO;

    public class FileLogMetadataProvider : ILogMetadataProvider
    {
        public FileLogMetadataProvider(IDirectoryWrap directoryWrap, IFileLogMetadataParserFactory fileLogMetadataParserFactory)
        {
            _directoryWrap = directoryWrap;
            _fileLogMetadataParserFactory = fileLogMetadataParserFactory;
        }

        /// <summary>
        /// Parses metadata on logs found at <paramref name="location" />.
        /// </summary>
        /// <param name="location">Path describing where to look for logs.</param>
        public ILogMetadata[] GetLogMetadata(string location)
        {
            var files = _directoryWrap.GetFiles(location, "*.*", SearchOption.TopDirectoryOnly);
            var logMetadata = new List<ILogMetadata>();

            for (var i = 0; i < files.Length; i++)
            {
                // For example, "log_app_user_7.txt" gives the parts "log", "app", "user", "7",
                // which are used both to choose the parser and to parse.
                var metadataParts = Path.GetFileNameWithoutExtension(files[i]).Split('_');
                var result = _fileLogMetadataParserFactory.Create(metadataParts).Parse(files[i], metadataParts);
                if (result != null)
                {
                    logMetadata.Add(result);
                }
            }
            return logMetadata.ToArray();
        }

        private readonly IDirectoryWrap _directoryWrap;

        private readonly IFileLogMetadataParserFactory _fileLogMetadataParserFactory;
    }
}
