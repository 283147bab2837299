// ReSharper disable InconsistentNaming

namespace LanlaTra.Sensors.ResponseAnalysis.Instructions
{
    /// <summary>
    /// Holds, for each Content Security Policy directive, its name as a constant plus a Secure flag
    /// and the raw Value text. The setters do no checks, so each flag is whatever the caller
    /// assigns. Until set, the flags are false and the values are null.
    /// </summary>
    public class CspInstruction
    {
        /// <summary>
        /// A static field rather than a const, so it is not a compile-time constant and cannot
        /// serve as a switch case label.
        /// </summary>
        public static string REFLECTED_XSS = "reflected-xss";

        // Base URI
        public const string BASE_URI = "base-uri";

        public bool BaseUriSecure { get; set; }

        public string BaseUriValue { get; set; }

        //-------------------
        // CSP 1.0 fields

        // Default
        public const string DEFAULT_SRC = "default-src";

        /// <summary>
        /// Under the CSP standard, default-src is the fallback for fetch directives the policy
        /// leaves out, such as script-src or object-src when those are absent.
        /// </summary>
        public bool DefaultSrcSecure { get; set; }

        public string DefaultSrcValue { get; set; }

        // <Add> Connect src
        public const string CONNECT_SRC = "connect-src";

        public bool ConnectSrcSecure { get; set; }

        public string ConnectSrcValue { get; set; }

        // <Add> Frame src
        public const string FRAME_SRC = "frame-src";

        public bool FrameSrcSecure { get; set; }

        public string FrameSrcValue { get; set; }

        // <Add> Media src
        public const string MEDIA_SRC = "media-src";

        public bool MediaSrcSecure { get; set; }

        public string MediaSrcValue { get; set; }

        // Object SRC
        public const string OBJECT_SRC = "object-src";

        public bool ObjectSrcSecure { get; set; }

        public string ObjectSrcValue { get; set; }

        // Script src
        public const string SCRIPT_SRC = "script-src";

        public bool ScriptSrcSecure { get; set; }

        public string ScriptSrcValue { get; set; }

        // Style src
        public const string STYLE_SRC = "style-src";

        public bool StyleSrcSecure { get; set; }

        public string StyleSrcValue { get; set; }

        //-------------------
        // CSP 2.0 fields

        // <Add> Form action
        public const string FORM_ACTION = "form-action";

        /// <summary>
        /// Under the CSP standard, form-action and frame-ancestors do not fall back to default-src,
        /// so each is judged only on its own value.
        /// </summary>
        public bool FormActionSecure { get; set; }

        public string FormActionValue { get; set; }

        // <Add> Frame ancestors
        public const string FRAME_ANCESTORS = "frame-ancestors";

        public bool FrameAncestorsSecure { get; set; }

        public string FrameAncestorsValue { get; set; }

        // <Add> Plugin types
        public const string PLUGIN_TYPES = "plugin-types";

        public bool PluginTypesSecure { get; set; }

        public string PluginTypesValue { get; set; }

        //-------------------
        // Unstandardized fields
        // Reflected XSS, may not be supported in all browsers
        public bool ReflectedXssSecure { get; set; }

        /// <summary>
        /// Paired with the REFLECTED_XSS name at the top of the class instead of a constant
        /// declared beside it.
        /// </summary>
        public string ReflectedXssValue { get; set; }
    }
}
