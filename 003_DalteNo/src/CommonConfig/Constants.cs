using DalteNo;

namespace DalteNo.CommonConfig
{
    /// <summary>
    /// Members are declared in the order the parts of one line are read: indent, key, colon, space,
    /// value, end.
    /// </summary>
    internal enum LineParserState
    {
        Indent,
        Key,
        Colon,
        Space,
        Value,
        End
    }

    /// <summary>
    /// Keys are dot paths that mirror the nesting: each nested class adds its own segment after
    /// "telrario.", so certificate.enable is "telrario.certificate.enable".
    /// </summary>
    public static class telrario
    {

        public const string enable = "telrario.enable";
        public const string url = "telrario.url";
        public const string api_key = "telrario.api_key";
        public const string service_key = "telrario.service_key";
        public const string user_name= "telrario.user_name";
        public const string last_config_path = "telrario.last_config_path";        
        public const string ca_file = "telrario.ca_file";        
        public const string timeout_ms = "telrario.timeout_ms";        
        
        /// <summary>
        /// Only the key name is fixed here; the format of the value is left to the reader of the
        /// setting.
        /// </summary>
        public const string tls_versions = "telrario.tls_versions";                
        public const string ignore_cert_errors = "telrario.ignore_cert_errors";        

        public static class certificate
        {
            /// <summary>
            /// Same member name as telrario.enable but a different key string, so which enable is
            /// meant depends on the class it is reached through.
            /// </summary>
            public const string enable = "telrario.certificate.enable";
            public const string certificate_location = "telrario.certificate.certificate_location";
            public const string cer_file = "telrario.certificate.cer_file";
            public const string store_name = "telrario.certificate.store_name";
            public const string store_location = "telrario.certificate.store_location";
            public const string find_type = "telrario.certificate.find_type";
            public const string find_value = "telrario.certificate.find_value";
        }

        public static class proxy
        {
            public const string enable = "telrario.proxy.enable";
            public const string url = "telrario.proxy.url";

            public const string user = "telrario.proxy.user";
            public const string pass = "telrario.proxy.pass";
            public const string auth_type = "telrario.proxy.auth_type";
        }

    }
}
