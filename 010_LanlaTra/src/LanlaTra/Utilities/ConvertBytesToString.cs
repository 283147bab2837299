/*
 * Decodes a byte array into a string and cuts long results to a maximum length that ends in three
 * dots.
 */
using System.IO;
using System.Text;
using DalteNo.Logs;
using NLog;

namespace LanlaTra.Utilities
{
    /// <summary>
    /// Helper class for converting byte arrays to Strings.
    /// </summary>
    public class ConvertBytesToString : IConvertBytesToString
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("RequestDataConverter");

        /// <inheritdoc />
        public string Truncate(byte[] bytes, Encoding encoding, int maximumStringLength)
        {
            if (bytes == null || bytes.Length == 0 || maximumStringLength <= 0) return string.Empty;

            using MemoryStream ms = new MemoryStream(bytes, false);
            using StreamReader reader = new StreamReader(ms, encoding);

            // The full decoded character count decides the path. When it fits within the limit,
            // the whole array is decoded in one call.
            int charCount = encoding.GetDecoder().GetCharCount(bytes, 0, bytes.Length, true);
            if (charCount <= maximumStringLength)
            {
                return encoding.GetString(bytes);
            }

            int truncatedCharCount = 3;
            // For example, a limit of 10 on 15 decoded characters reads 7 characters and appends
            // "...", giving a 10-character string.
            int readLen = maximumStringLength - truncatedCharCount;
            char[] buffer = new char[maximumStringLength];
            int count = reader.Read(buffer, 0, readLen);

            for (int j = 0; j < truncatedCharCount; j++)
            {
                buffer[count + j] = '.';
            }

            return new string(buffer);
        }
    }
}
