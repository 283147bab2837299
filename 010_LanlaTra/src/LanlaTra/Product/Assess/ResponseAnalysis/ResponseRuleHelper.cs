/*
 * Decides whether a response is exempt from HTML-only checks. Any response whose first
 * Content-Type header does not contain "html" passes. An HTML response passes only if its URL has
 * a safe file extension or its body begins with one of the listed image signatures. The signature
 * check dispatches on the body's first byte to one or two prefix comparisons through
 * ByteArraysEqual.
 */
using LanlaTra.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public class ResponseRuleHelper : IResponseRuleHelper
    {
        /// <summary>
        /// Header names are matched ordinally and case-insensitively against this value, so
        /// "content-type" also counts.
        /// </summary>
        public static string ContentTypeHeader = "Content-Type";

        /// <summary>
        /// Each signature array is compared from index 0 for exactly its own length.
        /// </summary>
        private static readonly byte[] Jpeg = new byte[] { 0xFF, 0xD8, 0xFF };
        private static readonly byte[] Png = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] Gif87a = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 };
        private static readonly byte[] Gif89a = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };
        private static readonly byte[] Tiff1 = new byte[] { 0x49, 0x49, 0x2A, 0x00 };
        private static readonly byte[] Tiff2 = new byte[] { 0x4D, 0x4D, 0x00, 0x2A };
        private static readonly byte[] Ico1 = new byte[] { 0x00, 0x00, 0x01, 0x00 };
        private static readonly byte[] Ico2 = new byte[] { 0x00, 0x00, 0x02, 0x00 };
        private static readonly byte[] Riff = new byte[] { 0x52, 0x49, 0x46, 0x46 };

        /// <summary>
        /// Example: a response with Content-Type "image/png" returns true without looking at the
        /// URL or body. One with "text/html" and a body of 16 or more bytes starting FF D8 FF
        /// returns true through the image check.
        /// </summary>
        public bool IsFileTypeSafeAgainstParamPollAndClickjacking(ResponseDefinition response)
        {
            var isHtmlResponse = IsHtmlContentType(response.ResponseHeaders);
            if (isHtmlResponse)
            {
                if (ResponseDefinition.IsFileExtensionForSafeFileType(response.RequestUrl))
                {
                    return true;
                }
                else if (AreResponseBodyBytesForImage(response.ResponseBodyBytes))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the first Content-Type header is examined, and any later one is ignored. The value
        /// is lowercased before the substring test, so "Text/HTML" matches. A null header list, or
        /// one with no Content-Type header, gives false.
        /// </summary>
        private static bool IsHtmlContentType(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
            {
                return false;
            }
            foreach (TelrarioHttpHeader header in headers)
            {
                if (header.Name.Equals(ContentTypeHeader, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value.ToLower().Contains("html");
                }
            }

            return false;
        }

        private static bool AreResponseBodyBytesForImage(byte[] responseBodyBytes)
        {
            if (responseBodyBytes == null)
            {
                return false;
            }

            // Bodies shorter than 16 bytes are never treated as images. This also keeps the fixed
            // indexes used below, up to 11, within range.
            if (responseBodyBytes.Length < 16)
            {
                return false;
            }

            byte[] bytes = responseBodyBytes;

            // The first byte picks the candidate signature, so each body is compared against at
            // most two signatures.
            switch (responseBodyBytes[0])
            {
                case 0xFF:
                    return ByteArraysEqual(bytes, Jpeg, 3);

                case 0x89:
                    return ByteArraysEqual(bytes, Png, 8);

                case 0x47:
                    return 
                        ByteArraysEqual(bytes, Gif87a, 6) ||
                        ByteArraysEqual(bytes, Gif89a, 6);

                case 0x49:
                    return ByteArraysEqual(bytes, Tiff1, 4);

                case 0x4D:
                    return ByteArraysEqual(bytes, Tiff2, 4);

                case 0x00:
                    if (ByteArraysEqual(bytes, Ico1, 4))
                    {
                        return true;
                    }
                    else
                    {
                        return ByteArraysEqual(bytes, Ico2, 4);
                    }

                // This case checks only the second byte and uses no signature array.
                case 0x42:
                    return bytes[1] == 0x4D;

                case 0x52:
                    // After the four-byte Riff prefix, bytes 8 through 11 must each match; bytes 4
                    // to 7 are not checked.
                    if (ByteArraysEqual(bytes, Riff, 4) == false)
                    {
                        return false;
                    }
                    if (bytes[8] != 0x57)
                    {
                        return false;
                    }
                    if (bytes[9] != 0x45)
                    {
                        return false;
                    }
                    if (bytes[10] != 0x42)
                    {
                        return false;
                    }
                    return bytes[11] == 0x50;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns true when the first len bytes of both arrays match, and a len of zero gives
        /// true. Both arrays must hold at least len bytes.
        /// </summary>
        private static bool ByteArraysEqual(byte[] b1, byte[] b2, int len)
        {
            for (int i = 0; i < len; i++)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
