/*
 * Defines configuration key names as string constants, grouped into static classes whose nesting
 * mirrors the dotted key, so assess.sampling.enable in code yields the key
 * "assess.sampling.enable". Each class carries ConfigurationKeysDefinition, and nested classes
 * carry it again rather than relying on the outer one. Because the members are const, their values
 * are compiled into every assembly that references them, so editing a key string needs those
 * callers rebuilt before it takes effect. Lower-case class and member names match the key
 * segments, except where a segment has a hyphen, which a C# identifier cannot hold.
 */
namespace DalteNo.CommonConfig
{
    using DalteNo.Configurations;

    /// <summary>
    /// Top-level keys under the "application." prefix; members here and in other groups share names
    /// such as name and tags, so a reference needs the class name to pick one.
    /// </summary>
    [ConfigurationKeysDefinition]
    public static class application
    {
        public const string name = "application.name";

        public const string group = "application.group";

        public const string code = "application.code";

        public const string version = "application.version";

        /// <summary>
        /// Same member name as assess.tags, inventory.tags and server.tags, but each resolves to
        /// its own prefixed key string.
        /// </summary>
        public const string tags = "application.tags";

        public const string metadata = "application.metadata";

        public const string session_id = "application.session_id";

        public const string session_metadata = "application.session_metadata";
    }

    [ConfigurationKeysDefinition]
    public static class assess
    {
        public const string enable = "assess.enable";

        public const string event_detail = "assess.event_detail";

        public const string stacktraces = "assess.stacktraces";

        public const string enable_scan_headers = "assess.enable_scan_headers";

        public const string enable_scan_response = "assess.enable_scan_response";

        public const string enable_control_detection = "assess.enable_control_detection";

        /// <summary>
        /// A separate key from protect.rules.disabled_rules, which sits one level deeper under
        /// "protect.rules.".
        /// </summary>
        public const string disabled_rules = "assess.disabled_rules";

        public const string tags = "assess.tags";

        /// <summary>
        /// Nested class adding the "assess.cache." segment; the key strings spell the full path
        /// themselves, so renaming this class would leave the keys unchanged.
        /// </summary>
        [ConfigurationKeysDefinition]
        public static class cache
        {
            //assess.cache.enable_stacktrace_cache
            public const string enable_stacktrace_cache = "assess.cache.enable_stacktrace_cache";

            public const string vulnerability_cache_retain_ms = "assess.cache.vulnerability_cache_retain_ms";

            public const string vulnerability_cache_purge_ms = "assess.cache.vulnerability_cache_purge_ms";
        }

        /// <summary>
        /// Same pattern for "assess.sampling."; enable here is "assess.sampling.enable", not the
        /// outer "assess.enable".
        /// </summary>
        [ConfigurationKeysDefinition]
        public static class sampling
        {
            public const string enable = "assess.sampling.enable";

            // assess.sampling.baseline
            public const string baseline = "assess.sampling.baseline";

            // assess.sampling.request_frequency
            public const string request_frequency = "assess.sampling.request_frequency";

            // assess.sampling.window_ms
            public const string window_ms = "assess.sampling.window_ms";
        }
    }

    /// <summary>
    /// Inventory keys, all flat under "inventory." with no nested groups.
    /// </summary>
    [ConfigurationKeysDefinition]
    public static class inventory
    {
        public const string enable = "inventory.enable";

        public const string analyze_libraries = "inventory.analyze_libraries";

        public const string inspect_database = "inventory.inspect_database";

        public const string inspect_ldap = "inventory.inspect_ldap";

        public const string inspect_web_calls = "inventory.inspect_web_calls";

        public const string tags = "inventory.tags";

        public const string library_depth = "inventory.library_depth";
    }

    /// <summary>
    /// Protect keys; analysis_cache, rules and samples extend the prefix, and rules nests one
    /// further class per rule.
    /// </summary>
    [ConfigurationKeysDefinition]
    public static class protect
    {
        public const string enable = "protect.enable";

        public const string enable_rep = "protect.enable_rep";

        [ConfigurationKeysDefinition]
        public static class analysis_cache
        {
            //protect.analysis_cache.enable
            public const string enable = "protect.analysis_cache.enable";
        }

        /// <summary>
        /// Each class nested here maps to "protect.rules.&lt;rule-id&gt;.", its name being that
        /// rule id with the hyphens removed.
        /// </summary>
        [ConfigurationKeysDefinition]
        public static class rules
        {
            //protect.rules.disabled_rules
            public const string disabled_rules = "protect.rules.disabled_rules";

            /// <summary>
            /// The class name botblocker maps to the hyphenated segment "bot-blocker"; the string
            /// value, not the identifier, is the key.
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class botblocker
            {
                public const string enable = "protect.rules.bot-blocker.enable";
            }

            /// <summary>
            /// A mode key plus three detect_ flags, all under "protect.rules.cmd-injection.".
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class cmdinjection
            {
                public const string mode = "protect.rules.cmd-injection.mode";

                public const string detect_parameter_command_backdoors = "protect.rules.cmd-injection.detect_parameter_command_backdoors";

                public const string detect_chained_commands = "protect.rules.cmd-injection.detect_chained_commands";

                public const string detect_phased_commands = "protect.rules.cmd-injection.detect_phased_commands";
            }

            [ConfigurationKeysDefinition]
            public static class csrf
            {
                //protect.rules.csrf.mode
                public const string mode = "protect.rules.csrf.mode";
            }

            [ConfigurationKeysDefinition]
            public static class methodtampering
            {
                //protect.rules.method-tampering.mode
                public const string mode = "protect.rules.method-tampering.mode";
            }

            /// <summary>
            /// path-traversal carries a mode key and two detect_ flags.
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class pathtraversal
            {
                public const string mode = "protect.rules.path-traversal.mode";

                public const string detect_custom_code_accessing_system_files = "protect.rules.path-traversal.detect_custom_code_accessing_system_files";

                public const string detect_common_file_exploits = "protect.rules.path-traversal.detect_common_file_exploits";
            }

            [ConfigurationKeysDefinition]
            public static class reflectedxss
            {
                //protect.rules.reflected-xss.mode
                public const string mode = "protect.rules.reflected-xss.mode";
            }

            /// <summary>
            /// sql-injection carries a mode key and four detect_ flags.
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class sqlinjection
            {
                //protect.rules.sql-injection.mode
                public const string mode = "protect.rules.sql-injection.mode";

                //protect.rules.sql-injection.detect_tautologies
                public const string detect_tautologies = "protect.rules.sql-injection.detect_tautologies";

                //protect.rules.sql-injection.detect_dangerous_functions
                public const string detect_dangerous_functions = "protect.rules.sql-injection.detect_dangerous_functions";

                //protect.rules.sql-injection.detect_chained_queries
                public const string detect_chained_queries = "protect.rules.sql-injection.detect_chained_queries";

                //protect.rules.sql-injection.detect_suspicious_unions
                public const string detect_suspicious_unions = "protect.rules.sql-injection.detect_suspicious_unions";
            }

            [ConfigurationKeysDefinition]
            public static class unsafefileupload
            {
                //protect.rules.unsafe-file-upload.mode
                public const string mode = "protect.rules.unsafe-file-upload.mode";
            }

            [ConfigurationKeysDefinition]
            public static class untrusteddeserialization
            {
                //protect.rules.untrusted-deserialization.mode
                public const string mode = "protect.rules.untrusted-deserialization.mode";
            }

            [ConfigurationKeysDefinition]
            public static class xxe
            {
                //protect.rules.xxe.mode
                public const string mode = "protect.rules.xxe.mode";
            }
        }

        /// <summary>
        /// Strongly typed Protect samples configurations for .Net
        /// </summary>
        [ConfigurationKeysDefinition]
        public static class samples
        {
            public const string probed = "protect.samples.probed";

            public const string blocked = "protect.samples.blocked";

            public const string exploited = "protect.samples.exploited";

            /// <summary>
            /// Shares its wording with ProtectionModeConstants.BlockAtPerimeter, but this is a key
            /// path, not a mode value.
            /// </summary>
            public const string blocked_at_perimeter = "protect.samples.blocked_at_perimeter";
        }
    }

    /// <summary>
    /// Server keys; tags here is "server.tags", distinct from "application.tags".
    /// </summary>
    [ConfigurationKeysDefinition]
    public static class server
    {
        public const string name = "server.name";

        public const string environment = "server.environment";

        public const string tags = "server.tags";
    }
}
