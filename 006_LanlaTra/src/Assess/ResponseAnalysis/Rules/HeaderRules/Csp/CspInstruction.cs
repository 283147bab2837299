/*
 * Holds the result of checking one Content-Security-Policy header: for each tracked directive, the
 * raw value found and whether that value passed the check. CspInstructionFactory fills every pair,
 * and the DataContract names set the camel-case serialized form. A null value means the directive
 * was absent, and its flag is then false.
 */
using System.Runtime.Serialization;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    [DataContract]
    public class CspInstruction
    {
        /// <summary>
        /// The names are lower case because the factory lowercases the header before lookup, and
        /// CspSettingValueFinder matches names with an ordinal, case-sensitive comparison.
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

        /// <summary>
        /// True only when base-uri is present with a non-blank value, and either the whole header
        /// or this value contains no '*'.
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

        /// <summary>
        /// For script-src, style-src and plugin-types, the flag also requires that the value
        /// contain neither "unsafe-inline" nor "unsafe-eval".
        /// </summary>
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
        /// Unlike the other flags, this is true only when the reflected-xss value is exactly "1"; a
        /// value of " 1" or "1 " does not count.
        /// </summary>
        [DataMember(Name = "reflectedXssSecure")]
        public bool ReflectedXssSecure { get; set; }

        [DataMember(Name = "reflectedXssValue")]
        public string ReflectedXssValue { get; set; }

        /// <summary>
        /// The factory looks this name up with the same case-sensitive match as the constants
        /// above.
        /// </summary>
        public static string ReflectedXss = "reflected-xss";
    }
}
