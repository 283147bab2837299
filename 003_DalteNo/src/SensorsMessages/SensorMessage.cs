using DalteNo.Configurations;
using DalteNo.TeamServerMessages;
using DalteNo.Utilities;
using Newtonsoft.Json;
using ProtoBuf;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace DalteNo.SensorsMessages
{
    [XmlType("setting")]
    public class ConfigSetting
    {
        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("value")]
        public string Value { get; set; }
    }

    [XmlType("config")]
    public class ProfilerConfig
    {
        [XmlArray("settings")]
        public List<ConfigSetting> Settings { get; set; }
    }

    public static class ProfilerConfigUtil
    {
        /// <summary>
        /// Always returns a config document; a null config just gives an empty settings list.
        /// </summary>
        public static string GetTeamServerConfigXmlForProfiler(IConfiguration config)
        {
            var profilerConfig = new ProfilerConfig()
            {
                Settings = new List<ConfigSetting>()
            };

            if (config != null)
            {
                profilerConfig.Settings.Add(new ConfigSetting()
                {
                    Name = "agent.logger.level",
                    Value = config.GetStringValue("agent.logger.level")
                });
            }

            return XmlUtils.XmlSerializeToString(profilerConfig);
        }

        /// <summary>
        /// Same setting name as the IConfiguration overload, but the level comes from the server's
        /// feature flags.
        /// </summary>
        public static string GetTeamServerConfigXmlForProfiler(ServerFeatureConfig featureConfig)
        {
            return XmlUtils.XmlSerializeToString(CreateProfilerConfig(featureConfig));
        }

        private static ProfilerConfig CreateProfilerConfig(ServerFeatureConfig featureConfig)
        {
            var profilerConfig = new ProfilerConfig()
            {
                Settings = new List<ConfigSetting>()
            };

            // featureConfig.Features is assumed non-null once featureConfig itself is set.
            if (featureConfig != null)
            {
                profilerConfig.Settings.Add(new ConfigSetting()
                {
                    Name = "agent.logger.level",
                    Value = featureConfig.Features.LogLevel.ToString()
                });
            }

            return profilerConfig;
        }
    }

    /// <summary>
    /// ProtoMember numbers are part of the wire format with the profiler and must not be
    /// renumbered.
    /// </summary>
    [ProtoContract]
    public class RemoteStatusDTO : SensorMessageDTO
    {
        /// <summary>
        /// Get and Set AppPath property
        /// </summary>
        [ProtoMember(1)]
        public string AppPath { get; set; }

        /// <summary>
        /// Get and Set ServerPath
        /// </summary>
        [ProtoMember(2)]
        public string ServerPath { get; set; }

        /// <summary>
        /// Total Request
        /// </summary>
        [ProtoMember(3)]
        public int TotalRequests { get; set; }
    }

	public class ResponseDefinition
	{
        private bool _isSafeFileTypeSet = false;

        private bool _isSafeFileType = false;

		public static string CONTENT_TYPE_HEADER = "Content-Type";


		/// <summary>
		/// Constructor
		/// </summary>
		public ResponseDefinition()
		{
			ResponseHeaders = new List<TelrarioHttpHeader>();
		}

		/// <summary>
		/// Get and Set the server path
		/// </summary>
		public string ServerPath { get; set; }

		/// <summary>
		/// Get and Set the Application path
		/// </summary>
		public string ApplicationPath { get; set; }

		/// <summary>
		/// Get and Set the Request Id
		/// </summary>
		public System.Guid RequestId { get; set; }

		/// <summary>
		/// Get and Set the Request Url
		/// </summary>
		public string RequestUrl { get; set; }

		/// <summary>
		/// Get and Set the Request method
		/// </summary>
		public string RequestMethod { get; set; }

		/// <summary>
		/// Get and Set the Request version
		/// </summary>
		public string RequestVersion { get; set; }

		/// <summary>
		/// Get and Set the Request Headers
		/// </summary>
		public List<TelrarioHttpHeader> RequestHeaders { get; set; }

		/// <summary>
		/// Get and Set the response status
		/// </summary>
		public string ResponseStatus { get; set; }

		/// <summary>
		/// Get and Set the response's body
		/// </summary>
		public string ResponseBody { get; set; }
        
        /// <summary>
		/// Get and Set the response's headers
		/// </summary>
		public List<TelrarioHttpHeader> ResponseHeaders { get; set; }

		/// <summary>
		/// Get the response's bytes
		/// </summary>
		public byte[] ResponseBodyBytes { get; set; }

		/// <summary>
		/// Get and Set the StatusCode of the response (200,401,400...)
		/// </summary>
		public int StatusCode { get; set; }

		/// <summary>
		/// indicate that the original Request Url contain https scheme
		/// </summary>
		public bool IsSecureConnection { get; set; }

		/// <summary>
		/// Get and Set the response's content type
		/// </summary>
		public string ResponseContentType { get; set; }
        
        /// <summary>
        /// Analyze the response's content type to determine if response processing is necessary.
        /// </summary>
        /// <param name="contentType">content type of response</param>
        public static bool ShouldContentTypeBeAnalyzed(string contentType)
        {
            // A null or empty content type is always analyzed, since nothing rules it out.
            if (string.IsNullOrEmpty(contentType))
            {
                return true;
            }

            string type = contentType.ToLower();
            // CSS and script types are excluded first, so "text/css" and "text/javascript" return
            // false even though they contain "text".
            if (type.Contains("css") || type.Contains("javascript"))
            {
                return false;
            }

            // The final empty check can never be true, since empty input already returned above.
            return type.Contains("html") || type.Contains("text") || type.Contains("xml") || type.Contains("json") ||
                   type.Contains("soap") || type.Contains("pdf") || string.IsNullOrEmpty(type);
        }
        
        /// <summary>
        /// Computed once and cached, so header, URL or body changes made after the first read are
        /// not seen.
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
        /// Non-HTML responses are always safe; HTML is safe only when the URL has a safe extension
        /// or the body starts like an image.
        /// </summary>
        private bool DetermineIfFileTypeIsSafe()
        {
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

                return false;       // The request Url and the response body bytes indicate this is not safe
            }
            return true; // The response is not html and so doesn't care.
        }

        /// <summary>
        /// Looks only at the first header named Content-Type, compared without case; a null header
        /// list or a missing header counts as not HTML.
        /// </summary>
        static bool IsHtmlContentType(List<TelrarioHttpHeader> headers)
        {
            if (headers == null)
            {
                return false;
            }

            foreach (var header in headers)
            {
                if (header.Name.Equals(CONTENT_TYPE_HEADER, System.StringComparison.OrdinalIgnoreCase))
                {
                    // A header Value of null here would throw; a Value such as "text/html;
                    // charset=utf-8" matches.
                    return header.Value.ToLower().Contains("html");
                }
            }

            return false; // The response had no content-type header.  Maybe not the safest thing to assume.
        }
        
        /// <summary>
        /// Case-sensitive prefix match, and a null contentType throws, unlike
        /// ShouldContentTypeBeAnalyzed.
        /// </summary>
        public static bool IsMediaContentType(string contentType)
        {
            if (contentType.StartsWith("image/") || contentType.StartsWith("text/css") || contentType.StartsWith("text/javascript"))
            {
                return true;
            }

            return false;
        }

        private static readonly byte[] jpeg = new byte[] {0xFF, 0xD8, 0xFF};
        private static readonly byte[] png = new byte[] {0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A};
        private static readonly byte[] gif87a = new byte[] {0x47, 0x49, 0x46, 0x38, 0x37, 0x61};
        private static readonly byte[] gif89a = new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61 };
        private static readonly byte[] tiff1 = new byte[] { 0x49, 0x49, 0x2A, 0x00 };
        private static readonly byte[] tiff2 = new byte[] { 0x4D, 0x4D, 0x00, 0x2A };
        private static readonly byte[] ico1 = new byte[] {0x00, 0x00, 0x01, 0x00};
        private static readonly byte[] ico2 = new byte[] { 0x00, 0x00, 0x02, 0x00 };
        private static readonly byte[] riff = new byte[] { 0x52, 0x49, 0x46, 0x46 };  // This may also be a AVI or WAV header; but a WEBP file always starts with the RIFF header
        /// <summary>
        /// Attempts to determine if the response is for an image based upon the first bytes within the response body.
        /// </summary>
        /// <param name="responseBodyBytes">The bytes from the response body; we only look at the first 16 bytes.</param>
        private static bool AreResponseBodyBytesForImage(byte[] responseBodyBytes)
        {
            // Bodies shorter than 16 bytes are never treated as images, even though the longest
            // check only reads up to index 10.
            if (responseBodyBytes == null || responseBodyBytes.Length < 16)
            {
                return false;
            }
            
            byte[] data = responseBodyBytes;
            // The first byte picks the one signature to compare, so each prefix is matched without
            // scanning every table.
            switch (responseBodyBytes[0])
            {
                case 0xFF:  // 0xFF, 0xD8, 0xFF
                    return ByteArraysEqual(data, jpeg, 3);
                case 0x89: // 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A
                    return ByteArraysEqual(data, png, 8);
                case 0x47: // 0x47 49 46 38 37 61 or 0x47 49 46 38 39 61
                    return ByteArraysEqual(data, gif87a, 6) || ByteArraysEqual(data, gif89a, 6);
                case 0x49: // 0x49 49 2A 00  TIFF-LE
                    return ByteArraysEqual(data, tiff1, 4);
                case 0x4d: // 0x4D 4D 00 2A
                    return ByteArraysEqual(data, tiff2, 4);
                // A body starting with the two bytes 0x42 0x4D is enough to count as an image
                // here.
                case 0x42: // 0x42 4D
                    return data[1] == 0x4D;
                case 0x00: // 0x00 00 01 00 or 0x00 00 02 00
                    return ByteArraysEqual(data, ico1, 4) || ByteArraysEqual(data, ico2, 4);
                case 0x52: // 0x52 49 46 46 <file-size> 0x57 45 42 50  -- WEBP
                    // Bytes 4 to 7 hold the RIFF size and are skipped; only the four bytes after
                    // it are compared.
                    return ByteArraysEqual(data, riff, 4) && data[7] == 0x57 && data[8] == 0x45 && data[9] == 0x42 && data[10] == 0x50;
                default:
                    return false; // Just assume it is not an image
            }
        }

        /// <summary>
        /// Compares the first len bytes only; both arrays must hold at least len bytes or this
        /// throws.
        /// </summary>
        private static bool ByteArraysEqual(byte[] b1, byte[] b2, int len)
        {
            for (int i = 0; i < len; i++)
            {
                if (b1[i] != b2[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Exact, case-sensitive set lookup, so ".PNG" or ".svgz" is not treated as safe.
        /// </summary>
        private static readonly HashSet<string> _safeFileExtensions = new HashSet<string>
        {
            ".css",
            ".gif",
            ".jpg",
            ".jpeg",
            ".js",
            ".png",
            ".eot", // additional:: .embedded-opentype
            ".svg"  // additional:: .svgz
        };


        /// <summary>
        /// Determines whether the file extension of the request url is one of the
        /// file types considered safe (images, style sheets, scripts and fonts).
        /// </summary>
        public static bool IsFileExtensionForSafeFileType(string requestUrl)
        {
            // Any ArgumentException from path parsing gives false, so a malformed URL is never
            // called safe.
            try
            {
                string ext = PathUtil.GetFileExtension(requestUrl);

                return _safeFileExtensions.Contains(ext);
            }
            catch (System.ArgumentException)
            {
                // The requestUrl could not be handled as a path.
                // We will simply return false though the caller should
                // handle the situation of the invalid url elsewhere.
            }
            return false;
        }
    }

    /// <summary>
    /// Holds http header values as plain strings
    /// </summary>
	public class TelrarioHttpHeader
	{
		public TelrarioHttpHeader()
		{
		}

		public TelrarioHttpHeader(string n, string v)
		{
			Name = n;
			Value = v;
		}

		/// <summary>
		/// Get Or Sets the name of the header just like "user-agent"
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Gets Or Sets the value of the header like "windows nt 4.0"
		/// </summary>
		public string Value { get; set; }

		/// <summary>
		/// Returns Header Name: Value
		/// </summary>
		public override string ToString()
		{
			return Name + ": " + Value;
		}
	}

    [ProtoContract]
    public class SensorConfigUpdateDTO
    {
        [ProtoMember(1)]
        public int ConfigVersion { get; set; }

        [ProtoMember(2)]
        public bool ShouldUpdate { get; set; }

        [ProtoMember(3)]
        public SensorUpdatedSettings UpdatedSettings { get; set; }
    }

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

    [ProtoContract]
    public class SensorMessage
    {
        public SensorMessage()
        {
        }

        public SensorMessage(ProfilerMessageType type, SensorMessageDTO payload)
        {
            Type = type;
            Payload = payload;
        }

        /// <summary>
        /// The private setters still let protobuf-net fill these fields when it reads a message.
        /// </summary>
        [ProtoMember(1)]
        public ProfilerMessageType Type { get; private set; }

        [ProtoMember(2)]
        public SensorMessageDTO Payload { get; private set; }
    }
}
