/*
 * Defines configuration key names as string constants, grouped into nested static classes whose
 * nesting mirrors the dotted segments of each key. For example, the constant reached in code as
 * agent.dotnet.debug.log_method_sigs holds exactly the text "agent.dotnet.debug.log_method_sigs".
 * Nothing here reads, parses or validates a value; the constants only spell out key names so that
 * lookups can use a compile-checked member instead of a literal.
 */
namespace DalteNo.CommonConfig
{
    using global::DalteNo.Configurations;
    
    /// <summary>
    /// The outer class and every nested group repeat this attribute, so a new group added here
    /// follows the same pattern.
    /// </summary>
    [ConfigurationKeysDefinition]
    public static class agent
    {
        /// <summary>
        /// Each value is the enclosing class path joined with dots, followed by the member name.
        /// Renaming a member does not change its string, so the two must be edited together.
        /// Because these are const, C# copies the value into every assembly that references it at
        /// compile time, so changing a value needs those assemblies rebuilt.
        /// </summary>
        public const string analyze_files_on_startup = "agent.analyze_files_on_startup";
        
        /// <summary>
        /// The enable, path, timeout_ms and checks keys all share the prefix "agent.auto_update.".
        /// </summary>
        [ConfigurationKeysDefinition]
        public static class auto_update
        {
            /// <summary>
            /// Another member named enable sits in route_coverage, so the class path is what tells
            /// the two keys apart.
            /// </summary>
            public const string enable = "agent.auto_update.enable";
            public const string path = "agent.auto_update.path";
            public const string timeout_ms = "agent.auto_update.timeout_ms";
            public const string checks = "agent.auto_update.checks";
        }
        
        [ConfigurationKeysDefinition]
        public static class dotnet
        {
            /// <summary>
            /// Every key in this group and its nested groups begins with "agent.dotnet.".
            /// </summary>
            public const string buffer_pool_size_max = "agent.dotnet.buffer_pool_size_max";
            public const string buffer_size_max = "agent.dotnet.buffer_size_max";
            public const string app_pool_blacklist = "agent.dotnet.app_pool_blacklist";
            public const string app_pool_whitelist = "agent.dotnet.app_pool_whitelist";
            public const string application_blacklist = "agent.dotnet.application_blacklist";
            public const string application_whitelist = "agent.dotnet.application_whitelist";
            public const string enable_clr2_analysis = "agent.dotnet.enable_clr2_analysis";
            public const string enable_chaining = "agent.dotnet.enable_chaining";
            public const string enable_dvnr = "agent.dotnet.enable_dvnr";
            public const string enable_instrumentation_optimizations = "agent.dotnet.enable_instrumentation_optimizations";
            public const string enable_jit_inlining = "agent.dotnet.enable_jit_inlining";
            public const string enable_transparency_checks = "agent.dotnet.enable_transparency_checks";
            public const string restart_iis_on_config_change = "agent.dotnet.restart_iis_on_config_change";
            public const string skip_profiler_check = "agent.dotnet.skip_profiler_check";
            public const string thread_analysis = "agent.dotnet.thread_analysis";
            public const string web_module_whitelist = "agent.dotnet.web_module_whitelist";
            public const string container = "agent.dotnet.container";
            public const string enable_cat = "agent.dotnet.enable_cat";
            public const string restore_error_handling_after_sending_headers_behavior = "agent.dotnet.restore_error_handling_after_sending_headers_behavior";
            
            /// <summary>
            /// Holds the text that every key in the nested secret class begins with. Being private,
            /// it is visible only inside dotnet and its nested classes, since C# lets nested types
            /// reach private members of their enclosing type.
            /// </summary>
            private const string agentDotnetSecretPrefix = "agent.dotnet.secret.";
            
            /// <summary>
            /// Nested one level below dotnet, so its keys carry the three-segment prefix
            /// "agent.dotnet.debug.".
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class debug
            {
                public const string log_method_sigs = "agent.dotnet.debug.log_method_sigs";
                public const string log_modified_il = "agent.dotnet.debug.log_modified_il";
            }
            
            /// <summary>
            /// Each constant here writes the full prefix out literally rather than building it from
            /// agentDotnetSecretPrefix, so a change to that prefix does not carry over to these
            /// values.
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class secret
            {
                public const string should_connect = "agent.dotnet.secret.should_connect";
                public const string log_benchmark = "agent.dotnet.secret.log_benchmark";
                public const string log_detailed_findings = "agent.dotnet.secret.log_detailed_findings";
                public const string finding_header = "agent.dotnet.secret.finding_header";
                public const string debug_delegate_workaround = "agent.dotnet.secret.debug_delegate_workaround";
                public const string instrumentation_container_class = "agent.dotnet.secret.instrumentation_container_class";
                public const string is_unit_test_context = "agent.dotnet.secret.is_unit_test_context";
                public const string profiler64_path = "agent.dotnet.secret.profiler64_path";
                public const string profiler32_path = "agent.dotnet.secret.profiler32_path";
                /// <summary>
                /// This key and the two after it share the _ms suffix used by timeout_ms and the
                /// polling keys.
                /// </summary>
                public const string library_activity_interval_ms = "agent.dotnet.secret.library_activity_interval_ms";
                public const string remote_status_interval_ms = "agent.dotnet.secret.remote_status_interval_ms";
                public const string potential_controls_interval_ms = "agent.dotnet.secret.potential_controls_interval_ms";
                /// <summary>
                /// The protect keys that follow use the group names botblocking, cmdinjection,
                /// pathtraversal, sqlinjection, xss and unsafefileupload. Five of them
                /// (cmdinjection, pathtraversal, sqlinjection, xss and unsafefileupload) each get
                /// three keys: patternsoverride, keywordsoverride and disablethreshold. botblocking
                /// has only patternsoverride.
                /// </summary>
                public const string protect_rules_embeddedassembly = "agent.dotnet.secret.protect_rules_embeddedassembly";
                public const string protect_botblocking_patternsoverride = "agent.dotnet.secret.protect_botblocking_patternsoverride";
                /// <summary>
                /// The three cmdinjection keys here are one example of that triple; a new group
                /// would add its three keys in the same way.
                /// </summary>
                public const string protect_cmdinjection_patternsoverride = "agent.dotnet.secret.protect_cmdinjection_patternsoverride";
                public const string protect_cmdinjection_keywordsoverride = "agent.dotnet.secret.protect_cmdinjection_keywordsoverride";
                public const string protect_cmdinjection_disablethreshold = "agent.dotnet.secret.protect_cmdinjection_disablethreshold";
                public const string protect_pathtraversal_patternsoverride = "agent.dotnet.secret.protect_pathtraversal_patternsoverride";
                public const string protect_pathtraversal_keywordsoverride = "agent.dotnet.secret.protect_pathtraversal_keywordsoverride";
                public const string protect_pathtraversal_disablethreshold = "agent.dotnet.secret.protect_pathtraversal_disablethreshold";
                public const string protect_sqlinjection_patternsoverride = "agent.dotnet.secret.protect_sqlinjection_patternsoverride";
                public const string protect_sqlinjection_keywordsoverride = "agent.dotnet.secret.protect_sqlinjection_keywordsoverride";
                public const string protect_sqlinjection_disablethreshold = "agent.dotnet.secret.protect_sqlinjection_disablethreshold";
                public const string protect_xss_patternsoverride = "agent.dotnet.secret.protect_xss_patternsoverride";
                public const string protect_xss_keywordsoverride = "agent.dotnet.secret.protect_xss_keywordsoverride";
                public const string protect_xss_disablethreshold = "agent.dotnet.secret.protect_xss_disablethreshold";
                public const string protect_unsafefileupload_patternsoverride = "agent.dotnet.secret.protect_unsafefileupload_patternsoverride";
                public const string protect_unsafefileupload_keywordsoverride = "agent.dotnet.secret.protect_unsafefileupload_keywordsoverride";
                public const string protect_unsafefileupload_disablethreshold = "agent.dotnet.secret.protect_unsafefileupload_disablethreshold";
            }
        }
        
        [ConfigurationKeysDefinition]
        public static class logger
        {
            /// <summary>
            /// Shares the member name level with security_logger.level, so callers must qualify it
            /// with its class path to choose between "agent.logger.level" and
            /// "agent.security_logger.level".
            /// </summary>
            public const string level = "agent.logger.level";
            public const string log_tag_ranges = "agent.logger.log_tag_ranges";
        }
        
        [ConfigurationKeysDefinition]
        public static class polling
        {
            /// <summary>
            /// Both polling keys share the prefix "agent.polling." and differ only in their last
            /// segment.
            /// </summary>
            public const string app_activity_ms = "agent.polling.app_activity_ms";
            public const string server_activity_ms = "agent.polling.server_activity_ms";
        }
        
        [ConfigurationKeysDefinition]
        public static class route_coverage
        {
            public const string enable = "agent.route_coverage.enable";
        }
        
        [ConfigurationKeysDefinition]
        public static class security_logger
        {
            /// <summary>
            /// Sits directly in security_logger, beside the nested syslog group, so its key has one
            /// segment fewer than the syslog keys.
            /// </summary>
            public const string level = "agent.security_logger.level";
            
            /// <summary>
            /// Nested two levels below agent, so every key here begins with
            /// "agent.security_logger.syslog.".
            /// </summary>
            [ConfigurationKeysDefinition]
            public static class syslog
            {
                public const string enable = "agent.security_logger.syslog.enable";
                public const string ip = "agent.security_logger.syslog.ip";
                public const string port = "agent.security_logger.syslog.port";
                public const string facility = "agent.security_logger.syslog.facility";
                /// <summary>
                /// This key and the next two differ only in the segment after "severity_", which is
                /// exploited, blocked or probed.
                /// </summary>
                public const string severity_exploited = "agent.security_logger.syslog.severity_exploited";
                public const string severity_blocked = "agent.security_logger.syslog.severity_blocked";
                public const string severity_probed = "agent.security_logger.syslog.severity_probed";
                public const string connection_type = "agent.security_logger.syslog.connection_type";
            }
        }
    }
}
