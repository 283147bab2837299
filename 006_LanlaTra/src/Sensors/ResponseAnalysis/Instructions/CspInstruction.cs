/*
 * Holds the result of parsing one Content-Security-Policy header value, as filled in by
 * CspHeaderInsecureWatcher.ProcessContent and then read by its IsSafe and AreSourcesSecure. Each
 * directive has three members: a constant with its lower-case name, a Secure flag and the raw
 * Value text. The Value is null when the directive is absent. Otherwise it is the lower-cased text
 * after the name and one space, up to the next semicolon.
 */
namespace LanlaTra.Sensors.ResponseAnalysis.Instructions
{
    public class CspInstruction
    {
        // CSP 1

        public const string BASE_URI = "base-uri";

        /// <summary>
        /// True only when base-uri is present with a non-empty value and there is no '*' in the
        /// whole policy or in this value.
        /// </summary>
        public bool BaseUriSecure { get; set; }

        public string BaseUriValue { get; set; }


        public const string DEFAULT_SRC = "default-src";

        /// <summary>
        /// When this is true, AreSourcesSecure lets the other fetch directives be absent and
        /// rejects only those that are present but insecure.
        /// </summary>
        public bool DefaultSrcSecure { get; set; }

        public string DefaultSrcValue { get; set; }


        public const string CONNECT_SRC = "connect-src";

        public bool ConnectSrcSecure { get; set; }

        public string ConnectSrcValue { get; set; }


        public const string FRAME_SRC = "frame-src";

        public bool FrameSrcSecure { get; set; }

        public string FrameSrcValue { get; set; }


        public const string MEDIA_SRC = "media-src";

        public bool MediaSrcSecure { get; set; }

        public string MediaSrcValue { get; set; }


        public const string OBJECT_SRC = "object-src";

        public bool ObjectSrcSecure { get; set; }

        public string ObjectSrcValue { get; set; }


        public const string SCRIPT_SRC = "script-src";

        /// <summary>
        /// Besides the wildcard test, the value must not contain unsafe-inline or unsafe-eval.
        /// </summary>
        public bool ScriptSrcSecure { get; set; }

        public string ScriptSrcValue { get; set; }


        public const string STYLE_SRC = "style-src";

        public bool StyleSrcSecure { get; set; }

        public string StyleSrcValue { get; set; }

        // CSP 2

        public const string FORM_ACTION = "form-action";

        public bool FormActionSecure { get; set; }

        public string FormActionValue { get; set; }


        public const string FRAME_ANCESTORS = "frame-ancestors";

        public bool FrameAncestorsSecure { get; set; }

        public string FrameAncestorsValue { get; set; }


        public const string PLUGIN_TYPES = "plugin-types";

        /// <summary>
        /// Like script-src and style-src, the value must not contain unsafe-inline or unsafe-eval.
        /// </summary>
        public bool PluginTypesSecure { get; set; }

        public string PluginTypesValue { get; set; }


        /// <summary>
        /// This is a static string rather than a const. ReflectedXssSecure is set only when the
        /// directive's value is exactly "1".
        /// </summary>
        public static string REFLECTED_XSS = "reflected-xss";

        public bool ReflectedXssSecure { get; set; }

        public string ReflectedXssValue { get; set; }

    }
}
