/*
 * Matches metadata whose location has a .log extension, compared case-insensitively, so .LOG also
 * matches.
 */
using System;
using System.IO;

namespace DalteNo.Logs.Metadata.Filters
{
    public class TypeLogMetadataFilter : ITypeLogMetadataFilter
    {
        public bool IsMatch(ILogMetadata metadata)
        {
            var extension = Path.GetExtension(metadata.Location);
            return string.Equals(".log", extension, StringComparison.OrdinalIgnoreCase);
        }
    }
}
