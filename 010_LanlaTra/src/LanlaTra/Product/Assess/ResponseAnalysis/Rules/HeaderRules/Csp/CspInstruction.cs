/*
 * Holds the result of judging one Content-Security-Policy header: for each checked directive, the
 * raw text found for it and a flag saying whether that text passed the factory's checks. The
 * string constants are the directive names the factory looks up in the lower-cased header, and the
 * DataMember names fix the camel-case keys each pair gets when the object is serialized by the
 * data contract serializer. A Value of null means the directive was absent, and the factory then
 * leaves its Secure flag false.
 */
using System.Runtime.Serialization;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    [DataContract]
    public class CspInstruction
    {
        /// <summary>
        /// These names must stay lower-case, since the factory lower-cases the header text before
        /// passing it with these names to the finder.
        /// </summary>
        public const string BaseUri = "base-uri";
        public const string DefaultSrc = "default-src";
        public const string ConnectSrc = "connect-src";
        public const string FrameSrc = "frame-src";
        public const string MediaSrc = "media-src";
        public const string ObjectSrc = "object-src";
        public const string ScriptSrc = "script-src";
        public const string StyleSrc = "style-src";
        public const string FormAction = "form-action";
        public const string FrameAncestors = "frame-ancestors";
        public const string PluginTypes = "plugin-types";
        public static string ReflectedXss = "reflected-xss";

        /// <summary>
        /// Each Secure flag is set by the factory with rules that differ per directive, so its
        /// meaning depends on which check that directive goes through.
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
        /// True only when the reflected-xss value is exactly "1"; any other text, including one
        /// with surrounding spaces, leaves it false.
        /// </summary>
        [DataMember(Name = "reflectedXssSecure")]
        public bool ReflectedXssSecure { get; set; }

        [DataMember(Name = "reflectedXssValue")]
        public string ReflectedXssValue { get; set; }
    }
}
