namespace LanlaTra.Assess.ResponseAnalysis.Instructions
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Provides CSP instructions
    /// </summary>
    [DataContract]
    public class CspInstruction
    {
        /// <summary>
        /// The base-uri key.
        /// </summary>
        public const string BASE_URI = "base-uri";

        /// <summary>
        /// Gets or sets a value indicating whether [base URI secure].
        /// </summary>
        /// <value><c>true</c> if [base URI secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "baseUriSecure")]
        public bool BaseUriSecure { get; set; }

        /// <summary>
        /// Gets or sets the base URI value.
        /// </summary>
        /// <value>The base URI value.</value>
        [DataMember(Name = "baseUriValue")]
        public string BaseUriValue { get; set; }

        /// <summary>
        /// The defaultSource-uri key.
        /// </summary>
        public const string DEFAULT_SRC = "default-src";

        /// <summary>
        /// Gets or sets a value indicating whether [default src secure].
        /// </summary>
        /// <value><c>true</c> if [default src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "defaultSrcSecure")]
        public bool DefaultSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the default src value.
        /// </summary>
        /// <value>The default src value.</value>
        [DataMember(Name = "defaultSrcValue")]
        public string DefaultSrcValue { get; set; }

        /// <summary>
        /// The connect src key.
        /// </summary>
        public const string CONNECT_SRC = "connect-src";

        /// <summary>
        /// Gets or sets a value indicating whether [connect src secure].
        /// </summary>
        /// <value><c>true</c> if [connect src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "connectSrcSecure")]
        public bool ConnectSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the connect src value.
        /// </summary>
        /// <value>The connect src value.</value>
        [DataMember(Name = "connectSrcValue")]
        public string ConnectSrcValue { get; set; }

        /// <summary>
        /// The frameSource-uri key.
        /// </summary>
        public const string FRAME_SRC = "frame-src";

        /// <summary>
        /// Gets or sets a value indicating whether [frame src secure].
        /// </summary>
        /// <value><c>true</c> if [frame src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "frameSrcSecure")]
        public bool FrameSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the frame src value.
        /// </summary>
        /// <value>The frame src value.</value>
        [DataMember(Name = "frameSrcValue")]
        public string FrameSrcValue { get; set; }

        /// <summary>
        /// The mediaSource-uri key.
        /// </summary>
        public const string MEDIA_SRC = "media-src";

        /// <summary>
        /// Gets or sets a value indicating whether [media src secure].
        /// </summary>
        /// <value><c>true</c> if [media src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "mediaSrcSecure")]
        public bool MediaSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the media src value.
        /// </summary>
        /// <value>The media src value.</value>
        [DataMember(Name = "mediaSrcValue")]
        public string MediaSrcValue { get; set; }

        /// <summary>
        /// The objectSource-uri key.
        /// </summary>
        public const string OBJECT_SRC = "object-src";

        /// <summary>
        /// Gets or sets a value indicating whether [object src secure].
        /// </summary>
        /// <value><c>true</c> if [object src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "objectSrcSecure")]
        public bool ObjectSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the object src value.
        /// </summary>
        /// <value>The object src value.</value>
        [DataMember(Name = "objectSrcValue")]
        public string ObjectSrcValue { get; set; }

        /// <summary>
        /// The scriptSource-uri key.
        /// </summary>
        public const string SCRIPT_SRC = "script-src";

        /// <summary>
        /// Gets or sets a value indicating whether [script src secure].
        /// </summary>
        /// <value><c>true</c> if [script src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "scriptSrcSecure")]
        public bool ScriptSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the script src value.
        /// </summary>
        /// <value>The script src value.</value>
        [DataMember(Name = "scriptSrcValue")]
        public string ScriptSrcValue { get; set; }

        /// <summary>
        /// The styleSource-uri key.
        /// </summary>
        public const string STYLE_SRC = "style-src";

        /// <summary>
        /// Gets or sets a value indicating whether [style src secure].
        /// </summary>
        /// <value><c>true</c> if [style src secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "styleSrcSecure")]
        public bool StyleSrcSecure { get; set; }

        /// <summary>
        /// Gets or sets the style src value.
        /// </summary>
        /// <value>The style src value.</value>
        [DataMember(Name = "styleSrcValue")]
        public string StyleSrcValue { get; set; }

        /// <summary>
        /// The formSource-uri key.
        /// </summary>
        public const string FORM_ACTION = "form-action";

        /// <summary>
        /// Gets or sets a value indicating whether [form action secure].
        /// </summary>
        /// <value><c>true</c> if [form action secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "formActionSecure")]
        public bool FormActionSecure { get; set; }

        /// <summary>
        /// Gets or sets the form action value.
        /// </summary>
        /// <value>The form action value.</value>
        [DataMember(Name = "formActionValue")]
        public string FormActionValue { get; set; }

        /// <summary>
        /// The frame ancestors key.
        /// </summary>
        public const string FRAME_ANCESTORS = "frame-ancestors";

        /// <summary>
        /// Gets or sets a value indicating whether [frame ancestors secure].
        /// </summary>
        /// <value><c>true</c> if [frame ancestors secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "frameAncestorsSecure")]
        public bool FrameAncestorsSecure { get; set; }

        /// <summary>
        /// Gets or sets the frame ancestors value.
        /// </summary>
        /// <value>The frame ancestors value.</value>
        [DataMember(Name = "frameAncestorsValue")]
        public string FrameAncestorsValue { get; set; }

        /// <summary>
        /// The plugin types key.
        /// </summary>
        public const string PLUGIN_TYPES = "plugin-types";

        /// <summary>
        /// Gets or sets a value indicating whether [plugin types secure].
        /// </summary>
        /// <value><c>true</c> if [plugin types secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "pluginTypesSecure")]
        public bool PluginTypesSecure { get; set; }

        /// <summary>
        /// Gets or sets the plugin types value.
        /// </summary>
        /// <value>The plugin types value.</value>
        [DataMember(Name = "pluginTypesValue")]
        public string PluginTypesValue { get; set; }

        /// <summary>
        /// The reflected xss key.
        /// </summary>
        public static string REFLECTED_XSS = "reflected-xss";

        /// <summary>
        /// Gets or sets a value indicating whether [reflected XSS secure].
        /// </summary>
        /// <value><c>true</c> if [reflected XSS secure]; otherwise, <c>false</c>.</value>
        [DataMember(Name = "reflectedXssSecure")]
        public bool ReflectedXssSecure { get; set; }

        /// <summary>
        /// Gets or sets the reflected XSS value.
        /// </summary>
        /// <value>The reflected XSS value.</value>
        [DataMember(Name = "reflectedXssValue")]
        public string ReflectedXssValue { get; set; }
    }
}
