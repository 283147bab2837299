/*
 * Holds the result of checking one Content-Security-Policy header: for each directive, the
 * extracted value and whether it passed the checks. CspHeaderInsecureWatcher fills one instance
 * per header, then serializes it into the finding's data property, using the DataMember names as
 * keys.
 */
using System.Runtime.Serialization;

namespace LanlaTra.Assess.ResponseAnalysis.Instructions
{
	/// <summary>
	/// DataContract means only members marked DataMember are serialized, under the camelCase names
	/// given.
	/// </summary>
	[DataContract]
	public class CspInstruction
	{
		public static string REFLECTED_XSS = "reflected-xss";
		/// <summary>
		/// Directive names are lowercase because the watcher lowercases the whole header before
		/// searching, and each must match a whole token bounded by start, end, semicolon or
		/// whitespace.
		/// </summary>
		public const string BASE_URI = "base-uri";
		public const string DEFAULT_SRC = "default-src";
		public const string CONNECT_SRC = "connect-src";
		public const string FRAME_SRC = "frame-src";
		public const string MEDIA_SRC = "media-src";
		public const string OBJECT_SRC = "object-src";
		public const string SCRIPT_SRC = "script-src";
		public const string STYLE_SRC = "style-src";
		public const string FORM_ACTION = "form-action";
		public const string FRAME_ANCESTORS = "frame-ancestors";
		public const string PLUGIN_TYPES = "plugin-types";

		/// <summary>
		/// Each directive pairs a Secure flag with its Value; when the directive is absent the
		/// Value stays null and the flag false, so no base-uri gives baseUriSecure false.
		/// </summary>
		[DataMember(Name = "baseUriSecure")]
		public bool BaseUriSecure { get; set; }

		[DataMember(Name = "baseUriValue")]
		public string BaseUriValue { get; set; }

		[DataMember(Name = "defaultSrcSecure")]
		public bool DefaultSrcSecure { get; set; }

		[DataMember(Name = "defaultSrcValue")]
		public string DefaultSrcValue { get; set; }

		[DataMember(Name = "connectSrcSecure")]
		public bool ConnectSrcSecure { get; set; }

		[DataMember(Name = "connectSrcValue")]
		public string ConnectSrcValue { get; set; }

		[DataMember(Name = "frameSrcSecure")]
		public bool FrameSrcSecure { get; set; }

		[DataMember(Name = "frameSrcValue")]
		public string FrameSrcValue { get; set; }

		[DataMember(Name = "mediaSrcSecure")]
		public bool MediaSrcSecure { get; set; }

		[DataMember(Name = "mediaSrcValue")]
		public string MediaSrcValue { get; set; }

		[DataMember(Name = "objectSrcSecure")]
		public bool ObjectSrcSecure { get; set; }

		[DataMember(Name = "objectSrcValue")]
		public string ObjectSrcValue { get; set; }

		[DataMember(Name = "scriptSrcSecure")]
		public bool ScriptSrcSecure { get; set; }

		[DataMember(Name = "scriptSrcValue")]
		public string ScriptSrcValue { get; set; }

		[DataMember(Name = "styleSrcSecure")]
		public bool StyleSrcSecure { get; set; }

		[DataMember(Name = "styleSrcValue")]
		public string StyleSrcValue { get; set; }

		[DataMember(Name = "formActionSecure")]
		public bool FormActionSecure { get; set; }

		[DataMember(Name = "formActionValue")]
		public string FormActionValue { get; set; }

		[DataMember(Name = "frameAncestorsSecure")]
		public bool FrameAncestorsSecure { get; set; }

		[DataMember(Name = "frameAncestorsValue")]
		public string FrameAncestorsValue { get; set; }

		[DataMember(Name = "pluginTypesSecure")]
		public bool PluginTypesSecure { get; set; }

		[DataMember(Name = "pluginTypesValue")]
		public string PluginTypesValue { get; set; }

		/// <summary>
		/// Unlike the other directives, this flag is true only when the value is exactly "1", with
		/// no wildcard or unsafe-keyword test.
		/// </summary>
		[DataMember(Name = "reflectedXssSecure")]
		public bool ReflectedXssSecure { get; set; }

		[DataMember(Name = "reflectedXssValue")]
		public string ReflectedXssValue { get; set; }
	}
}
