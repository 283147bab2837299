using System;
using System.Text;

namespace DalteNo.Utilities
{
    /// <summary>
    /// Text encodings used on the wire: base64 header values sent to the server, and response
    /// bodies read with the charset their content type names.
    /// Written from its callers (the server clients' header code and the response capture code).
    /// </summary>
    public static class EncodingUtil
    {
        /// <summary>
        /// UTF-8 bytes of the value as standard base64; null gives null.
        /// </summary>
        public static string Base64Encode(string value)
        {
            if (value == null)
            {
                return null;
            }

            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        /// <summary>
        /// Reverse of <see cref="Base64Encode"/>. A value that is not base64 is returned as it is,
        /// so a log of headers never fails on a header that was not encoded.
        /// </summary>
        public static string Base64Decode(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            try
            {
                return Encoding.UTF8.GetString(Convert.FromBase64String(value));
            }
            catch (FormatException)
            {
                return value;
            }
        }

        /// <summary>
        /// Decodes a body with the charset named in its content type (for example
        /// "text/html; charset=iso-8859-1"); a missing or unknown charset decodes as UTF-8.
        /// </summary>
        public static string GetStringFromDataUsingEncoderForContentType(byte[] data, string contentType)
        {
            if (data == null)
            {
                return string.Empty;
            }

            return GetEncodingForContentType(contentType).GetString(data);
        }

        private static Encoding GetEncodingForContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return Encoding.UTF8;
            }

            foreach (var part in contentType.Split(';'))
            {
                var pair = part.Split(new[] { '=' }, 2);
                if (pair.Length == 2 && pair[0].Trim().Equals("charset", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        return Encoding.GetEncoding(pair[1].Trim().Trim('"'));
                    }
                    catch (ArgumentException)
                    {
                        return Encoding.UTF8;
                    }
                }
            }

            return Encoding.UTF8;
        }
    }
}
