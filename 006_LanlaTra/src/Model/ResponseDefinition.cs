using System;
using System.Collections.Generic;
using LanlaTra.Utilities;

namespace LanlaTra.Model
{
    /// <summary>
    /// Holds one response together with its request context. It is used to decide whether the body
    /// is analyzed and whether clickjacking or parameter pollution findings apply.
    /// </summary>
    public class ResponseDefinition
    {
        // server path
        public string ServerPath { get; set; }
        // application path        
        public string ApplicationPath { get; set; }
        // id for request
        public Guid RequestId { get; set; }

        // request url
        public string RequestUrl { get; set; }

        // request method
        public string RequestMethod { get; set; }

        // request version
        public string RequestVersion { get; set; }

        // response status
        public string ResponseStatus { get; set; }

        // response body
        public string ResponseBody { get; set; }

        // response headers
        public List<TelrarioHttpHeader> ResponseHeaders { get; set; }

        // response body bytes
        public byte[] ResponseBodyBytes { get; set; }

        // response status code
        public int StatusCode { get; set; }

        public bool IsSecureConnection { get; set; }

        public static string ContentTypeHeader = "Content-Type";
        public string ResponseContentType { get; set; }

        /// <summary>
        /// These two fields cache the lazy result. The set flag separates "not yet computed" from a
        /// computed false.
        /// </summary>
        private bool _isSafeFileTypeSet;
        private bool _isSafeFileType;

        public ResponseDefinition()
        {
            ResponseHeaders = new List<TelrarioHttpHeader>();
        }

        /// <summary>
        /// Extensions are matched with the default, case-sensitive string comparer.
        /// </summary>
        private static HashSet<string> SafeFileExtensions { get; set; } = new()
        {
            ".css", ".gif", ".jpg", ".jpeg", ".js", ".png", ".eot", ".svg"
        };

        /// <summary>
        /// These are leading-byte signatures. The first byte of a body selects which one is
        /// compared below.
        /// </summary>
        private static readonly byte[] jpeg = {0xFF, 0xD8, 0xFF};
        private static readonly byte[] png = {0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A};
        private static readonly byte[] gif87a = {0x47, 0x49, 0x46, 0x38, 0x37, 0x61};
        private static readonly byte[] gif89a = {0x47, 0x49, 0x46, 0x38, 0x39, 0x61};
        private static readonly byte[] tiff1 = {0x49, 0x49, 0x2A, 0x00};
        private static readonly byte[] tiff2 = {0x4D, 0x4D, 0x00, 0x2A};
        private static readonly byte[] ico1 = {0x00, 0x00, 0x01, 0x00};
        private static readonly byte[] ico2 = {0x00, 0x00, 0x02, 0x00};
        private static readonly byte[] riff = {0x52, 0x49, 0x46, 0x46};

        /// <summary>
        /// Use these rules when testing whether we want to analyze a response's body for vulnerabilities.
        ///
        /// In the case where the content-type header is left out, which is legal, assume we do want to examine the body.
        /// </summary>
        public static bool ShouldContentTypeBeAnalyzed(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            // Should content type contain ...
            string contentLower = contentType.ToLower();
            // Style and script types are excluded first, so "text/css" returns false even though
            // it contains "text". "text/html; charset=utf-8" returns true, and "image/png" returns
            // false.
            if (contentLower.Contains("css") || contentLower.Contains("javascript"))
            {
                return false;
            }

            // ... or content is empty?
            return contentLower.Contains("html") || contentLower.Contains("text") || contentLower.Contains("xml") ||
                   contentLower.Contains("json") || contentLower.Contains("soap") || contentLower.Contains("pdf") ||
                   string.IsNullOrEmpty(contentLower);
        }

        /// <summary>
        /// A content type is 'media' when its content belongs to something we won't need to analyze: images, CSS and javascript.
        /// </summary>
        /// <param name="contentType"></param>
        /// <returns></returns>
        public static bool IsMediaContentType(string contentType)
        {
            // The prefixes are compared exactly as given, so contentType must be non-null and
            // lower-case to match.
            if (contentType.StartsWith("image/") ||
                contentType.StartsWith("text/css") ||
                contentType.StartsWith("text/javascript"))
            {
                return true;
            }

            return false;
        }

        public bool IsFileTypeSafeAgainstParamPollAndClickjacking
        {
            get
            {
                // The result is computed once. Later changes to the headers, URL or body bytes do
                // not change it.
                if (!_isSafeFileTypeSet)
                {
                    _isSafeFileType = DetermineIfFileTypeIsSafe();
                    _isSafeFileTypeSet = true;
                }

                return _isSafeFileType;
            }
        }

        /// <summary>
        /// In certain file type cases where the content is a clickjacked/param pollutable, we don't want to register a
        /// vulnerability because these files are benign.  The cases include CSS, JS, and binary files like GIFs and PNGs.
        /// </summary>
        /// <returns></returns>
        private bool DetermineIfFileTypeIsSafe()
        {
            // Only responses labelled HTML can be unsafe. A missing or non-HTML Content-Type
            // counts as safe. An HTML response is still safe when the URL has a listed extension
            // or the body starts like an image.
            if (IsHtmlContentType(ResponseHeaders))
            {
                if (IsFileExtensionForSafeFileType(RequestUrl))
                {
                    return true;
                }

                if (AreResponseBodyBytesForImage(ResponseBodyBytes))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks if the sensate response body bytes are for an image of supported image file type
        /// </summary>
        private static bool AreResponseBodyBytesForImage(byte[] responseBodyBytes)
        {
            // Requiring 16 bytes keeps every index read below in bounds, including the 8-byte
            // compare and offsets up to 10. Shorter bodies never count as images.
            if (responseBodyBytes == null || responseBodyBytes.Length < 16)
            {
                return false;
            }

            // Compare the magic numbers for each file to the first n bytes of the file
            var b = responseBodyBytes;
            switch (responseBodyBytes[0])
            {
                case 255:
                    return ByteArraysEqual(b, jpeg, 3);
                case 137:
                    return ByteArraysEqual(b, png, 8);
                case 71:
                    return ByteArraysEqual(b, gif87a, 6) || ByteArraysEqual(b, gif89a, 6);
                case 73:
                    return ByteArraysEqual(b, tiff1, 4);
                case 77:
                    return ByteArraysEqual(b, tiff2, 4);
                case 66:
                    return b[1] == 77;
                case 0:
                    return (ByteArraysEqual(b, ico1, 4) || ByteArraysEqual(b, ico2, 4));
                case 82:
                    return ByteArraysEqual(b, riff, 4) && b[7] == 87 && b[8] == 69 && b[9] == 66 && b[10] == 80;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only the first len bytes are compared, so both arrays must hold at least len bytes.
        /// </summary>
        private static bool ByteArraysEqual(byte[] b1, byte[] b2, int len)
        {
            for (var i = 0; i < len; ++i)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsHtmlContentType(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
            {
                return false;
            }

            foreach (var header in headers)
            {
                // The first Content-Type header decides, and any later duplicates are ignored.
                if (header.Name.Equals(ContentTypeHeader, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value.ToLower().Contains("html");
                }
            }

            return false;
        }

        public static bool IsFileExtensionForSafeFileType(string requestUrl)
        {
            try
            {
                // An ArgumentException while extracting the extension is treated as not a safe
                // type.
                string extension = PathUtil.GetFileExtension(requestUrl);
                return SafeFileExtensions.Contains(extension);
            }
            catch (ArgumentException)
            {

            }

            return false;
        }
    }
}
