/*
 * Defines data exchanged by the sensor. DbComponentInfoDTO pairs a connection string with a
 * database type and compares by value. ResponseDefinition holds one captured HTTP request and
 * response and classifies it in two ways: whether a content type is worth analyzing, and whether
 * the response is a file type excluded from parameter pollution and clickjacking checks. That
 * second test uses the Content-Type header, the URL extension and the leading body bytes. The
 * remaining protobuf contracts carry findings, possible security controls, request counts and
 * updated settings.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using LanlaTra.Model;
using DalteNo.CommonConfig;
using DalteNo.CommonConfig.Serialization;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;

namespace DalteNo.SensorsMessages
{
    [ProtoContract]
    public class DbComponentInfoDTO
    {
        /// <summary>
        /// Protobuf member numbers identify fields on the wire; changing a number breaks exchange
        /// with peers that still use the old one.
        /// </summary>
        [ProtoMember(1)]
        public string ConnectionString { get; set; }

        [ProtoMember(2)]
        public string DbType { get; set; }

        public override bool Equals(object obj)
        {
            DbComponentInfoDTO other = obj as DbComponentInfoDTO;

            // Two null fields count as equal, which matches GetHashCode mapping a null field to 0.
            return other != null
                           && other.ConnectionString == this.ConnectionString
                           && other.DbType == this.DbType;
        }

        public override int GetHashCode()
        {
            return CombineHashcodes(this.ConnectionString == null ? 0 : this.ConnectionString.GetHashCode(), this.DbType == null ? 0 : this.DbType.GetHashCode());
        }

        private static int CombineHashcodes(int h1, int h2)
        {
            // Computes h1 * 33 XOR h2 and wraps on overflow in the default unchecked context. For
            // h1 = 1 and h2 = 2 the result is 33 ^ 2 = 35. Swapping the arguments usually changes
            // the result.
            return ((h1 << 5) + h1) ^ h2;
        }
    }

    public class ResponseDefinition
    {
        private static readonly byte[] jpeg = { 0xFF, 0xD8, 0xFF };
        private static readonly byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
        private static readonly byte[] gif87a = { 0x47, 0x49, 0x46, 0x38, 0x37, 0x61 };
        private static readonly byte[] gif89a = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };
        private static readonly byte[] tiff1 = { 0x49, 0x49, 0x2A, 0x00 };
        private static readonly byte[] tiff2 = { 0x4D, 0x4D, 0x00, 0x2A };
        private static readonly byte[] ico1 = { 0x00, 0x00, 0x01, 0x00 };
        private static readonly byte[] ico2 = { 0x00, 0x00, 0x02, 0x00 };
        private static readonly byte[] riff = { 0x52, 0x49, 0x46, 0x46 };
        /// <summary>
        /// Uses the default case-sensitive comparer, so only an extension in the same case, with
        /// its leading dot, matches.
        /// </summary>
        private static readonly HashSet<string> _safeFileExtensions = new HashSet<string>()
                                                                          {
                                                                              ".css", ".gif", ".jpg", ".jpeg", ".js",
                                                                              ".png", ".eot", ".svg"
                                                                          };

        /// <summary>
        /// This flag and the value below form a one-time cache for
        /// IsFileTypeSafeAgainstParamPollAndClickjacking.
        /// </summary>
        private bool _isSafeFileTypeSet = false;
        private bool _isSafeFileType;

        public static string CONTENT_TYPE_HEADER = "Content-Type";

        public ResponseDefinition()
        {
            ResponseHeaders = new List<TelrarioHttpHeader>(); // initialize to avoid a lot of null checks
        }

        public string ServerPath { get; set; }

        public string ApplicationPath { get; set; }

        public System.Guid RequestId { get; set; }

        public bool IntegratedPipeline { get; set; }

        public string RequestUrl { get; set; }

        public string RequestMethod { get; set; }

        public string RequestVersion { get; set; }

        /// <summary>
        /// Unlike ResponseHeaders, the constructor does not set this, so it stays null until
        /// assigned.
        /// </summary>
        public List<TelrarioHttpHeader> RequestHeaders { get; set; }

        public string ResponseStatus { get; set; }

        public string ResponseBody { get; set; }

        public List<TelrarioHttpHeader> ResponseHeaders { get; set; }

        public byte[] ResponseBodyBytes { get; set; }

        public int StatusCode { get; set; }

        public bool IsSecureConnection { get; set; }

        public string ResponseContentType { get; set; }

        /// <summary>
        /// Null or empty types are analyzed. The css and javascript test runs first, so "text/css"
        /// is rejected even though it contains "text". After that, any listed substring decides:
        /// "application/json; charset=utf-8" is analyzed and "image/png" is not.
        /// </summary>
        public static bool ShouldContentTypeBeAnalyzed(string contentType)
        {
            if (String.IsNullOrEmpty(contentType))
            {
                return true;
            }

            string lowerCaseContentType = contentType.ToLower();
            if (lowerCaseContentType.Contains("css") || lowerCaseContentType.Contains("javascript"))
            {
                return false;
            }

            bool shouldAnalyze = lowerCaseContentType.Contains("html") || lowerCaseContentType.Contains("text")
                                 || lowerCaseContentType.Contains("xml") || lowerCaseContentType.Contains("json")
                                 || lowerCaseContentType.Contains("soap") || lowerCaseContentType.Contains("pdf")
                                 || String.IsNullOrEmpty(lowerCaseContentType);

            return shouldAnalyze;
        }

        /// <summary>
        /// Computed on first read and cached, so later changes to headers, URL or body are not
        /// reflected.
        /// </summary>
        public bool IsFileTypeSafeAgainstParamPollAndClickjacking
        {
            get
            {
                if (!_isSafeFileTypeSet)
                {
                    _isSafeFileType = DetermineIfFileTypeIsSafe();
                    _isSafeFileTypeSet = true;
                }

                return _isSafeFileType;
            }
        }

        /// <summary>
        /// Non-HTML responses count as safe, including those without a Content-Type header. An HTML
        /// response is safe only when its URL has a listed extension or its body starts with one of
        /// the image byte tables.
        /// </summary>
        private bool DetermineIfFileTypeIsSafe()
        {
            if (IsHtmlContentType(this.ResponseHeaders))
            {
                // a media file extension (js, css, png, etc.) is not a target for param pollution, clickjacking, etc.
                if (IsFileExtensionForSafeFileType(this.RequestUrl))
                {
                    return true;
                }

                // binary images without a file extension are safe as well
                if (AreResponseBodyBytesForImage(ResponseBodyBytes))
                {
                    return true;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Only the first Content-Type header decides, with its name matched case-insensitively;
        /// any later ones are ignored.
        /// </summary>
        private static bool IsHtmlContentType(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
            {
                return false;
            }

            foreach (TelrarioHttpHeader header in headers)
            {
                if (header.Name.Equals(CONTENT_TYPE_HEADER, StringComparison.OrdinalIgnoreCase))
                {
                    return header.Value.ToLower().Contains("html");
                }
            }

            return false;
        }

        /// <summary>
        /// The prefix tests are case-sensitive and need a non-null argument: "image/png" matches
        /// and "Image/PNG" does not.
        /// </summary>
        public static bool IsMediaContentType(string contentType)
        {
            if (contentType.StartsWith("image/") || contentType.StartsWith("text/css")
                || contentType.StartsWith("text/javascript"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Bodies shorter than 16 bytes never count as images. The first byte picks which table to
        /// compare, and the 16-byte minimum keeps every fixed index used below in range.
        /// </summary>
        private static bool AreResponseBodyBytesForImage(byte[] responseBodyBytes)
        {
            if (responseBodyBytes == null || responseBodyBytes.Length < 16)
            {
                return false;
            }

            switch (responseBodyBytes[0])
            {
                case 0xFF:
                    return ByteArraysEqual(responseBodyBytes, jpeg, 3);
                case 0x89:
                    return ByteArraysEqual(responseBodyBytes, png, 8);
                case 0x47:
                    return ByteArraysEqual(responseBodyBytes, gif87a, 6) || ByteArraysEqual(responseBodyBytes, gif89a, 6);
                case 0x49:
                    return ByteArraysEqual(responseBodyBytes, tiff1, 4);
                case 0x4D:
                    return ByteArraysEqual(responseBodyBytes, tiff2, 4);
                case 0x42:
                    return responseBodyBytes[1] == 0x4D;
                case 0x00:
                    return ByteArraysEqual(responseBodyBytes, ico1, 4) || ByteArraysEqual(responseBodyBytes, ico2, 4);
                case 0x52:
                    // Needs the riff table at the start plus four fixed bytes at offsets 7 through
                    // 10.
                    return ByteArraysEqual(responseBodyBytes, riff, 4) && responseBodyBytes[7] == 0x57
                           && responseBodyBytes[8] == 0x45 && responseBodyBytes[9] == 0x42
                           && responseBodyBytes[10] == 0x50;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Compares only the first len bytes. Each caller passes the table's own length, and the
        /// earlier length check keeps b1 in range.
        /// </summary>
        private static bool ByteArraysEqual(byte[] b1, byte[] b2, int len)
        {
            for (int i = 0; i < len; ++i)
            {
                if (b1[i] != b2[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// An ArgumentException from extracting the extension is swallowed, and the URL is reported
        /// as not safe.
        /// </summary>
        public static bool IsFileExtensionForSafeFileType(string requestUrl)
        {
            try
            {
                string fileExtension = LanlaTra.Utilities.PathUtil.GetFileExtension(requestUrl); // <- can throw

                return _safeFileExtensions.Contains(fileExtension);
            }
            catch (ArgumentException)
            {
            }

            return false;
        }
    }
    [ProtoContract]
    public class FindingsMessageDTO : SensorMessageDTO
    {
        [ProtoMember(1)] public string AppPath { get; set; }
        [ProtoMember(2)] public string ServerPath { get; set; }
        [ProtoMember(3)] public List<TeamServerMessages.Finding.FindingDTM> Findings { get; set; }
    }
    [ProtoContract]
    public class PossibleSecurityControlsMessageDTO : SensorMessageDTO
    {
        [ProtoMember(1)] public string AppPath { get; set; }
        [ProtoMember(2)] public string ServerPath { get; set; }
        /// <summary>
        /// A public field rather than a property; protobuf-net still serializes it through the
        /// ProtoMember attribute.
        /// </summary>
        [ProtoMember(3)] public List<PossibleSecurityControlDTM> Controls;
    }
    [ProtoContract]
    public class RemoteStatusDTO : SensorMessageDTO
    {
        [ProtoMember(1)] public string AppPath { get; set; }
        [ProtoMember(2)] public string ServerPath { get; set; }
        [ProtoMember(3)] public int TotalRequests { get; set; }
    }
    /// <summary>
    /// Unlike the message classes above, this does not derive from SensorMessageDTO.
    /// </summary>
    [ProtoContract]
    public class SensorUpdatedSettings
    {
        [ProtoMember(1)]
        public SerializableDictionary<string, string> Values { get; set; }
        [ProtoMember(2)]
        public ProtectSettings Protect { get; set; }
        [ProtoMember(3)]
        public AppCreationSettings AppCreationSettings { get; set; }
    }
}
