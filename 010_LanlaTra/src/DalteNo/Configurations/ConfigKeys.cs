using System.Net;
using DalteNo.Configurations.Enums;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect.Syslog;
using DalteNo.TeamServerMessages.ServerStartup;

namespace DalteNo.Configurations
{
    /// <summary>
    /// The agent's setting keys: the keys its code reads and its built-in defaults hold, each with the
    /// type its value is read as. KeyGenerator and ConfigKeySource take the key list from here, and the
    /// validator flags a key not listed (older telrario.* names pass through ChangedKeyMap).
    /// </summary>
    public static class telrario
    {
        [ConfigKey("agent.analyze_files_on_startup", typeof(bool))]
        public const string agent_analyze_files_on_startup = "agent.analyze_files_on_startup";
        [ConfigKey("agent.auto_update.checks", typeof(string))]
        public const string agent_auto_update_checks = "agent.auto_update.checks";
        [ConfigKey("agent.auto_update.enable", typeof(string))]
        public const string agent_auto_update_enable = "agent.auto_update.enable";
        [ConfigKey("agent.dotnet.app_pool_allowlist", typeof(string))]
        public const string agent_dotnet_app_pool_allowlist = "agent.dotnet.app_pool_allowlist";
        [ConfigKey("agent.dotnet.app_pool_blacklist", typeof(string))]
        public const string agent_dotnet_app_pool_blacklist = "agent.dotnet.app_pool_blacklist";
        [ConfigKey("agent.dotnet.app_pool_denylist", typeof(string))]
        public const string agent_dotnet_app_pool_denylist = "agent.dotnet.app_pool_denylist";
        [ConfigKey("agent.dotnet.app_pool_whitelist", typeof(string))]
        public const string agent_dotnet_app_pool_whitelist = "agent.dotnet.app_pool_whitelist";
        [ConfigKey("agent.dotnet.application_allowlist", typeof(string))]
        public const string agent_dotnet_application_allowlist = "agent.dotnet.application_allowlist";
        [ConfigKey("agent.dotnet.application_blacklist", typeof(string))]
        public const string agent_dotnet_application_blacklist = "agent.dotnet.application_blacklist";
        [ConfigKey("agent.dotnet.application_denylist", typeof(string))]
        public const string agent_dotnet_application_denylist = "agent.dotnet.application_denylist";
        [ConfigKey("agent.dotnet.application_whitelist", typeof(string))]
        public const string agent_dotnet_application_whitelist = "agent.dotnet.application_whitelist";
        [ConfigKey("agent.dotnet.buffer_pool_size_max", typeof(string))]
        public const string agent_dotnet_buffer_pool_size_max = "agent.dotnet.buffer_pool_size_max";
        [ConfigKey("agent.dotnet.buffer_size_max", typeof(string))]
        public const string agent_dotnet_buffer_size_max = "agent.dotnet.buffer_size_max";
        [ConfigKey("agent.dotnet.container", typeof(bool))]
        public const string agent_dotnet_container = "agent.dotnet.container";
        [ConfigKey("agent.dotnet.debug.log_discovered_routes", typeof(bool))]
        public const string agent_dotnet_debug_log_discovered_routes = "agent.dotnet.debug.log_discovered_routes";
        [ConfigKey("agent.dotnet.debug.log_failed_teamserver_request_bodies", typeof(bool))]
        public const string agent_dotnet_debug_log_failed_teamserver_request_bodies = "agent.dotnet.debug.log_failed_teamserver_request_bodies";
        [ConfigKey("agent.dotnet.debug.log_method_sigs", typeof(string))]
        public const string agent_dotnet_debug_log_method_sigs = "agent.dotnet.debug.log_method_sigs";
        [ConfigKey("agent.dotnet.debug.log_modified_il", typeof(string))]
        public const string agent_dotnet_debug_log_modified_il = "agent.dotnet.debug.log_modified_il";
        [ConfigKey("agent.dotnet.debug.log_wrapped_tasks", typeof(bool))]
        public const string agent_dotnet_debug_log_wrapped_tasks = "agent.dotnet.debug.log_wrapped_tasks";
        [ConfigKey("agent.dotnet.debug.performance_timings.enable", typeof(bool))]
        public const string agent_dotnet_debug_performance_timings_enable = "agent.dotnet.debug.performance_timings.enable";
        [ConfigKey("agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms", typeof(int))]
        public const string agent_dotnet_debug_performance_timings_log_in_flight_request_interval_ms = "agent.dotnet.debug.performance_timings.log_in_flight_request_interval_ms";
        [ConfigKey("agent.dotnet.debug.performance_timings.minimum_ms", typeof(int))]
        public const string agent_dotnet_debug_performance_timings_minimum_ms = "agent.dotnet.debug.performance_timings.minimum_ms";
        [ConfigKey("agent.dotnet.enable_cat", typeof(bool))]
        public const string agent_dotnet_enable_cat = "agent.dotnet.enable_cat";
        [ConfigKey("agent.dotnet.enable_chaining", typeof(string))]
        public const string agent_dotnet_enable_chaining = "agent.dotnet.enable_chaining";
        [ConfigKey("agent.dotnet.enable_clr2_analysis", typeof(bool))]
        public const string agent_dotnet_enable_clr2_analysis = "agent.dotnet.enable_clr2_analysis";
        [ConfigKey("agent.dotnet.enable_dvnr", typeof(string))]
        public const string agent_dotnet_enable_dvnr = "agent.dotnet.enable_dvnr";
        [ConfigKey("agent.dotnet.enable_file_watching", typeof(bool))]
        public const string agent_dotnet_enable_file_watching = "agent.dotnet.enable_file_watching";
        [ConfigKey("agent.dotnet.enable_framework_regex_bug_mitigations", typeof(string))]
        public const string agent_dotnet_enable_framework_regex_bug_mitigations = "agent.dotnet.enable_framework_regex_bug_mitigations";
        [ConfigKey("agent.dotnet.enable_instrumentation_optimizations", typeof(string))]
        public const string agent_dotnet_enable_instrumentation_optimizations = "agent.dotnet.enable_instrumentation_optimizations";
        [ConfigKey("agent.dotnet.enable_jit_inlining", typeof(string))]
        public const string agent_dotnet_enable_jit_inlining = "agent.dotnet.enable_jit_inlining";
        [ConfigKey("agent.dotnet.enable_protect_path_resolution", typeof(bool))]
        public const string agent_dotnet_enable_protect_path_resolution = "agent.dotnet.enable_protect_path_resolution";
        [ConfigKey("agent.dotnet.enable_reading_request_body", typeof(bool))]
        public const string agent_dotnet_enable_reading_request_body = "agent.dotnet.enable_reading_request_body";
        [ConfigKey("agent.dotnet.enable_struct_dataflow", typeof(bool))]
        public const string agent_dotnet_enable_struct_dataflow = "agent.dotnet.enable_struct_dataflow";
        [ConfigKey("agent.dotnet.enable_wrapped_tasks", typeof(bool))]
        public const string agent_dotnet_enable_wrapped_tasks = "agent.dotnet.enable_wrapped_tasks";
        [ConfigKey("agent.dotnet.feature_flags.enable_agent_lib", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_agent_lib = "agent.dotnet.feature_flags.enable_agent_lib";
        [ConfigKey("agent.dotnet.feature_flags.enable_azure_functions_nonhttp_support", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_azure_functions_nonhttp_support = "agent.dotnet.feature_flags.enable_azure_functions_nonhttp_support";
        [ConfigKey("agent.dotnet.feature_flags.enable_culture_scoping", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_culture_scoping = "agent.dotnet.feature_flags.enable_culture_scoping";
        [ConfigKey("agent.dotnet.feature_flags.enable_ipc_channel", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_ipc_channel = "agent.dotnet.feature_flags.enable_ipc_channel";
        [ConfigKey("agent.dotnet.feature_flags.enable_performance_metrics", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_performance_metrics = "agent.dotnet.feature_flags.enable_performance_metrics";
        [ConfigKey("agent.dotnet.feature_flags.enable_semantic_sqli_cache", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_semantic_sqli_cache = "agent.dotnet.feature_flags.enable_semantic_sqli_cache";
        [ConfigKey("agent.dotnet.feature_flags.enable_span_root_dataflow", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_span_root_dataflow = "agent.dotnet.feature_flags.enable_span_root_dataflow";
        [ConfigKey("agent.dotnet.feature_flags.enable_thread_data_compatability_shims", typeof(bool))]
        public const string agent_dotnet_feature_flags_enable_thread_data_compatability_shims = "agent.dotnet.feature_flags.enable_thread_data_compatability_shims";
        [ConfigKey("agent.dotnet.file_analysis_time_ms", typeof(int))]
        public const string agent_dotnet_file_analysis_time_ms = "agent.dotnet.file_analysis_time_ms";
        [ConfigKey("agent.dotnet.library_usage.reporting.enable", typeof(bool))]
        public const string agent_dotnet_library_usage_reporting_enable = "agent.dotnet.library_usage.reporting.enable";
        [ConfigKey("agent.dotnet.log_cleanup_maximum_age_ms", typeof(int))]
        public const string agent_dotnet_log_cleanup_maximum_age_ms = "agent.dotnet.log_cleanup_maximum_age_ms";
        [ConfigKey("agent.dotnet.model_binding.max_error_count", typeof(int))]
        public const string agent_dotnet_model_binding_max_error_count = "agent.dotnet.model_binding.max_error_count";
        [ConfigKey("agent.dotnet.model_binding.max_source_count", typeof(int))]
        public const string agent_dotnet_model_binding_max_source_count = "agent.dotnet.model_binding.max_source_count";
        [ConfigKey("agent.dotnet.model_binding.max_tree_depth", typeof(int))]
        public const string agent_dotnet_model_binding_max_tree_depth = "agent.dotnet.model_binding.max_tree_depth";
        [ConfigKey("agent.dotnet.protect_searchers_probe_analysis_single_pattern_deadline_ms", typeof(int))]
        public const string agent_dotnet_protect_searchers_probe_analysis_single_pattern_deadline_ms = "agent.dotnet.protect_searchers_probe_analysis_single_pattern_deadline_ms";
        [ConfigKey("agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms", typeof(int))]
        public const string agent_dotnet_protect_searchers_probe_analysis_total_rule_deadline_ms = "agent.dotnet.protect_searchers_probe_analysis_total_rule_deadline_ms";
        [ConfigKey("agent.dotnet.protect_searchers_single_pattern_deadline_ms", typeof(int))]
        public const string agent_dotnet_protect_searchers_single_pattern_deadline_ms = "agent.dotnet.protect_searchers_single_pattern_deadline_ms";
        [ConfigKey("agent.dotnet.protect_searchers_total_rule_deadline_ms", typeof(int))]
        public const string agent_dotnet_protect_searchers_total_rule_deadline_ms = "agent.dotnet.protect_searchers_total_rule_deadline_ms";
        [ConfigKey("agent.dotnet.restart_iis_on_config_change", typeof(string))]
        public const string agent_dotnet_restart_iis_on_config_change = "agent.dotnet.restart_iis_on_config_change";
        [ConfigKey("agent.dotnet.restore_error_handling_after_sending_headers_behavior", typeof(bool))]
        public const string agent_dotnet_restore_error_handling_after_sending_headers_behavior = "agent.dotnet.restore_error_handling_after_sending_headers_behavior";
        [ConfigKey("agent.dotnet.secret.debug_delegate_workaround", typeof(bool))]
        public const string agent_dotnet_secret_debug_delegate_workaround = "agent.dotnet.secret.debug_delegate_workaround";
        [ConfigKey("agent.dotnet.secret.finding_header", typeof(bool))]
        public const string agent_dotnet_secret_finding_header = "agent.dotnet.secret.finding_header";
        [ConfigKey("agent.dotnet.secret.force_heartbeat", typeof(bool))]
        public const string agent_dotnet_secret_force_heartbeat = "agent.dotnet.secret.force_heartbeat";
        [ConfigKey("agent.dotnet.secret.instrumentation_container_class", typeof(string))]
        public const string agent_dotnet_secret_instrumentation_container_class = "agent.dotnet.secret.instrumentation_container_class";
        [ConfigKey("agent.dotnet.secret.is_unit_test_context", typeof(bool))]
        public const string agent_dotnet_secret_is_unit_test_context = "agent.dotnet.secret.is_unit_test_context";
        [ConfigKey("agent.dotnet.secret.library_activity_interval_ms", typeof(int))]
        public const string agent_dotnet_secret_library_activity_interval_ms = "agent.dotnet.secret.library_activity_interval_ms";
        [ConfigKey("agent.dotnet.secret.log_agent_insights", typeof(bool))]
        public const string agent_dotnet_secret_log_agent_insights = "agent.dotnet.secret.log_agent_insights";
        [ConfigKey("agent.dotnet.secret.log_benchmark", typeof(string))]
        public const string agent_dotnet_secret_log_benchmark = "agent.dotnet.secret.log_benchmark";
        [ConfigKey("agent.dotnet.secret.log_detailed_findings", typeof(bool))]
        public const string agent_dotnet_secret_log_detailed_findings = "agent.dotnet.secret.log_detailed_findings";
        [ConfigKey("agent.dotnet.secret.potential_controls_interval_ms", typeof(int))]
        public const string agent_dotnet_secret_potential_controls_interval_ms = "agent.dotnet.secret.potential_controls_interval_ms";
        [ConfigKey("agent.dotnet.secret.profiler32_path", typeof(string))]
        public const string agent_dotnet_secret_profiler32_path = "agent.dotnet.secret.profiler32_path";
        [ConfigKey("agent.dotnet.secret.profiler64_path", typeof(string))]
        public const string agent_dotnet_secret_profiler64_path = "agent.dotnet.secret.profiler64_path";
        [ConfigKey("agent.dotnet.secret.protect_botblocking_patternsoverride", typeof(string))]
        public const string agent_dotnet_secret_protect_botblocking_patternsoverride = "agent.dotnet.secret.protect_botblocking_patternsoverride";
        [ConfigKey("agent.dotnet.secret.protect_cmdinjection_disablethreshold", typeof(string))]
        public const string agent_dotnet_secret_protect_cmdinjection_disablethreshold = "agent.dotnet.secret.protect_cmdinjection_disablethreshold";
        [ConfigKey("agent.dotnet.secret.protect_enable_custom_searchers", typeof(bool))]
        public const string agent_dotnet_secret_protect_enable_custom_searchers = "agent.dotnet.secret.protect_enable_custom_searchers";
        [ConfigKey("agent.dotnet.secret.protect_pathtraversal_disablethreshold", typeof(string))]
        public const string agent_dotnet_secret_protect_pathtraversal_disablethreshold = "agent.dotnet.secret.protect_pathtraversal_disablethreshold";
        [ConfigKey("agent.dotnet.secret.protect_rules_embeddedassembly", typeof(string))]
        public const string agent_dotnet_secret_protect_rules_embeddedassembly = "agent.dotnet.secret.protect_rules_embeddedassembly";
        [ConfigKey("agent.dotnet.secret.protect_rules_localfilepath", typeof(string))]
        public const string agent_dotnet_secret_protect_rules_localfilepath = "agent.dotnet.secret.protect_rules_localfilepath";
        [ConfigKey("agent.dotnet.secret.protect_sqlinjection_disablethreshold", typeof(string))]
        public const string agent_dotnet_secret_protect_sqlinjection_disablethreshold = "agent.dotnet.secret.protect_sqlinjection_disablethreshold";
        [ConfigKey("agent.dotnet.secret.protect_unsafefileupload_disablethreshold", typeof(string))]
        public const string agent_dotnet_secret_protect_unsafefileupload_disablethreshold = "agent.dotnet.secret.protect_unsafefileupload_disablethreshold";
        [ConfigKey("agent.dotnet.secret.protect_xss_disablethreshold", typeof(string))]
        public const string agent_dotnet_secret_protect_xss_disablethreshold = "agent.dotnet.secret.protect_xss_disablethreshold";
        [ConfigKey("agent.dotnet.secret.remote_status_interval_ms", typeof(int))]
        public const string agent_dotnet_secret_remote_status_interval_ms = "agent.dotnet.secret.remote_status_interval_ms";
        [ConfigKey("agent.dotnet.secret.should_connect", typeof(bool))]
        public const string agent_dotnet_secret_should_connect = "agent.dotnet.secret.should_connect";
        [ConfigKey("agent.dotnet.secret.telemetry_url", typeof(string))]
        public const string agent_dotnet_secret_telemetry_url = "agent.dotnet.secret.telemetry_url";
        [ConfigKey("agent.dotnet.secret.testing_finding_results", typeof(bool))]
        public const string agent_dotnet_secret_testing_finding_results = "agent.dotnet.secret.testing_finding_results";
        [ConfigKey("agent.dotnet.skip_profiler_check", typeof(string))]
        public const string agent_dotnet_skip_profiler_check = "agent.dotnet.skip_profiler_check";
        [ConfigKey("agent.dotnet.suppress_metric_counters", typeof(bool))]
        public const string agent_dotnet_suppress_metric_counters = "agent.dotnet.suppress_metric_counters";
        [ConfigKey("agent.dotnet.thread_analysis", typeof(string))]
        public const string agent_dotnet_thread_analysis = "agent.dotnet.thread_analysis";
        [ConfigKey("agent.dotnet.web_module_allowlist", typeof(string))]
        public const string agent_dotnet_web_module_allowlist = "agent.dotnet.web_module_allowlist";
        [ConfigKey("agent.dotnet.web_module_whitelist", typeof(string))]
        public const string agent_dotnet_web_module_whitelist = "agent.dotnet.web_module_whitelist";
        [ConfigKey("agent.logger.backups", typeof(int))]
        public const string agent_logger_backups = "agent.logger.backups";
        [ConfigKey("agent.logger.level", typeof(LoggingLevel))]
        public const string agent_logger_level = "agent.logger.level";
        [ConfigKey("agent.logger.log_tag_ranges", typeof(bool))]
        public const string agent_logger_log_tag_ranges = "agent.logger.log_tag_ranges";
        [ConfigKey("agent.logger.output_path", typeof(string))]
        public const string agent_logger_output_path = "agent.logger.output_path";
        [ConfigKey("agent.polling.app_activity_ms", typeof(int))]
        public const string agent_polling_app_activity_ms = "agent.polling.app_activity_ms";
        [ConfigKey("agent.polling.app_update_ms", typeof(int))]
        public const string agent_polling_app_update_ms = "agent.polling.app_update_ms";
        [ConfigKey("agent.polling.server_activity_ms", typeof(int))]
        public const string agent_polling_server_activity_ms = "agent.polling.server_activity_ms";
        [ConfigKey("agent.route_coverage.enable", typeof(bool))]
        public const string agent_route_coverage_enable = "agent.route_coverage.enable";
        [ConfigKey("agent.security_logger.level", typeof(TeamServerLogLevel))]
        public const string agent_security_logger_level = "agent.security_logger.level";
        [ConfigKey("agent.security_logger.syslog.connection_type", typeof(SyslogConnectionType))]
        public const string agent_security_logger_syslog_connection_type = "agent.security_logger.syslog.connection_type";
        [ConfigKey("agent.security_logger.syslog.enable", typeof(bool))]
        public const string agent_security_logger_syslog_enable = "agent.security_logger.syslog.enable";
        [ConfigKey("agent.security_logger.syslog.facility", typeof(int))]
        public const string agent_security_logger_syslog_facility = "agent.security_logger.syslog.facility";
        [ConfigKey("agent.security_logger.syslog.ip", typeof(string))]
        public const string agent_security_logger_syslog_ip = "agent.security_logger.syslog.ip";
        [ConfigKey("agent.security_logger.syslog.port", typeof(int))]
        public const string agent_security_logger_syslog_port = "agent.security_logger.syslog.port";
        [ConfigKey("agent.security_logger.syslog.severity_blocked", typeof(SyslogSeverity))]
        public const string agent_security_logger_syslog_severity_blocked = "agent.security_logger.syslog.severity_blocked";
        [ConfigKey("agent.security_logger.syslog.severity_blocked_perimeter", typeof(SyslogSeverity))]
        public const string agent_security_logger_syslog_severity_blocked_perimeter = "agent.security_logger.syslog.severity_blocked_perimeter";
        [ConfigKey("agent.security_logger.syslog.severity_exploited", typeof(SyslogSeverity))]
        public const string agent_security_logger_syslog_severity_exploited = "agent.security_logger.syslog.severity_exploited";
        [ConfigKey("agent.security_logger.syslog.severity_probed", typeof(SyslogSeverity))]
        public const string agent_security_logger_syslog_severity_probed = "agent.security_logger.syslog.severity_probed";
        [ConfigKey("agent.security_logger.syslog.severity_suspicious", typeof(SyslogSeverity))]
        public const string agent_security_logger_syslog_severity_suspicious = "agent.security_logger.syslog.severity_suspicious";
        [ConfigKey("api.agent_logs.enable", typeof(string))]
        public const string api_agent_logs_enable = "api.agent_logs.enable";
        [ConfigKey("api.api_key", typeof(string), IsSensitive = true, IsSecret = true)]
        public const string api_api_key = "api.api_key";
        [ConfigKey("api.certificate.cer_file", typeof(string))]
        public const string api_certificate_cer_file = "api.certificate.cer_file";
        [ConfigKey("api.certificate.certificate_location", typeof(CertificateLocation))]
        public const string api_certificate_certificate_location = "api.certificate.certificate_location";
        [ConfigKey("api.certificate.enable", typeof(bool))]
        public const string api_certificate_enable = "api.certificate.enable";
        [ConfigKey("api.certificate.find_type", typeof(string))]
        public const string api_certificate_find_type = "api.certificate.find_type";
        [ConfigKey("api.certificate.find_value", typeof(string))]
        public const string api_certificate_find_value = "api.certificate.find_value";
        [ConfigKey("api.certificate.ignore_cert_errors", typeof(bool))]
        public const string api_certificate_ignore_cert_errors = "api.certificate.ignore_cert_errors";
        [ConfigKey("api.certificate.store_location", typeof(string))]
        public const string api_certificate_store_location = "api.certificate.store_location";
        [ConfigKey("api.certificate.store_name", typeof(string))]
        public const string api_certificate_store_name = "api.certificate.store_name";
        [ConfigKey("api.proxy.auth_type", typeof(string))]
        public const string api_proxy_auth_type = "api.proxy.auth_type";
        [ConfigKey("api.proxy.enable", typeof(bool))]
        public const string api_proxy_enable = "api.proxy.enable";
        [ConfigKey("api.proxy.pass", typeof(string), IsSensitive = true, IsSecret = true)]
        public const string api_proxy_pass = "api.proxy.pass";
        [ConfigKey("api.proxy.url", typeof(string))]
        public const string api_proxy_url = "api.proxy.url";
        [ConfigKey("api.proxy.user", typeof(string))]
        public const string api_proxy_user = "api.proxy.user";
        [ConfigKey("api.service_key", typeof(string), IsSensitive = true, IsSecret = true)]
        public const string api_service_key = "api.service_key";
        [ConfigKey("api.tls_versions", typeof(string))]
        public const string api_tls_versions = "api.tls_versions";
        [ConfigKey("api.url", typeof(string))]
        public const string api_url = "api.url";
        [ConfigKey("api.user_name", typeof(string), IsSensitive = true)]
        public const string api_user_name = "api.user_name";
        [ConfigKey("application.code", typeof(string))]
        public const string application_code = "application.code";
        [ConfigKey("application.group", typeof(string))]
        public const string application_group = "application.group";
        [ConfigKey("application.metadata", typeof(string))]
        public const string application_metadata = "application.metadata";
        [ConfigKey("application.name", typeof(string))]
        public const string application_name = "application.name";
        [ConfigKey("application.session_id", typeof(string))]
        public const string application_session_id = "application.session_id";
        [ConfigKey("application.session_metadata", typeof(string))]
        public const string application_session_metadata = "application.session_metadata";
        [ConfigKey("application.tags", typeof(string))]
        public const string application_tags = "application.tags";
        [ConfigKey("application.version", typeof(string))]
        public const string application_version = "application.version";
        [ConfigKey("assess.cache.enable_stacktrace_cache", typeof(bool))]
        public const string assess_cache_enable_stacktrace_cache = "assess.cache.enable_stacktrace_cache";
        [ConfigKey("assess.cache.vulnerability_cache_purge_ms", typeof(int))]
        public const string assess_cache_vulnerability_cache_purge_ms = "assess.cache.vulnerability_cache_purge_ms";
        [ConfigKey("assess.cache.vulnerability_cache_retain_ms", typeof(int))]
        public const string assess_cache_vulnerability_cache_retain_ms = "assess.cache.vulnerability_cache_retain_ms";
        [ConfigKey("assess.disabled_rules", typeof(string[]))]
        public const string assess_disabled_rules = "assess.disabled_rules";
        [ConfigKey("assess.enable", typeof(bool))]
        public const string assess_enable = "assess.enable";
        [ConfigKey("assess.enable_control_detection", typeof(bool))]
        public const string assess_enable_control_detection = "assess.enable_control_detection";
        [ConfigKey("assess.enable_scan_headers", typeof(bool))]
        public const string assess_enable_scan_headers = "assess.enable_scan_headers";
        [ConfigKey("assess.enable_scan_response", typeof(bool))]
        public const string assess_enable_scan_response = "assess.enable_scan_response";
        [ConfigKey("assess.event_detail", typeof(AssessEventDetail))]
        public const string assess_event_detail = "assess.event_detail";
        [ConfigKey("assess.max_context_source_events", typeof(int))]
        public const string assess_max_context_source_events = "assess.max_context_source_events";
        [ConfigKey("assess.max_propagation_events", typeof(int))]
        public const string assess_max_propagation_events = "assess.max_propagation_events";
        [ConfigKey("assess.sampling.baseline", typeof(int))]
        public const string assess_sampling_baseline = "assess.sampling.baseline";
        [ConfigKey("assess.sampling.enable", typeof(bool))]
        public const string assess_sampling_enable = "assess.sampling.enable";
        [ConfigKey("assess.sampling.request_frequency", typeof(int))]
        public const string assess_sampling_request_frequency = "assess.sampling.request_frequency";
        [ConfigKey("assess.sampling.window_ms", typeof(int))]
        public const string assess_sampling_window_ms = "assess.sampling.window_ms";
        [ConfigKey("assess.stacktraces", typeof(StackTraceConfiguration))]
        public const string assess_stacktraces = "assess.stacktraces";
        [ConfigKey("assess.tags", typeof(string))]
        public const string assess_tags = "assess.tags";
        [ConfigKey("enable", typeof(bool))]
        public const string enable = "enable";
        [ConfigKey("inventory.analyze_libraries", typeof(string))]
        public const string inventory_analyze_libraries = "inventory.analyze_libraries";
        [ConfigKey("inventory.enable", typeof(bool))]
        public const string inventory_enable = "inventory.enable";
        [ConfigKey("inventory.gather_metadata_via", typeof(string))]
        public const string inventory_gather_metadata_via = "inventory.gather_metadata_via";
        [ConfigKey("inventory.inspect_database", typeof(bool))]
        public const string inventory_inspect_database = "inventory.inspect_database";
        [ConfigKey("inventory.inspect_ldap", typeof(bool))]
        public const string inventory_inspect_ldap = "inventory.inspect_ldap";
        [ConfigKey("inventory.inspect_web_calls", typeof(bool))]
        public const string inventory_inspect_web_calls = "inventory.inspect_web_calls";
        [ConfigKey("inventory.tags", typeof(string))]
        public const string inventory_tags = "inventory.tags";
        [ConfigKey("protect.analysis_cache.enable", typeof(bool))]
        public const string protect_analysis_cache_enable = "protect.analysis_cache.enable";
        [ConfigKey("protect.enable", typeof(bool))]
        public const string protect_enable = "protect.enable";
        [ConfigKey("protect.enable_rep", typeof(bool))]
        public const string protect_enable_rep = "protect.enable_rep";
        [ConfigKey("protect.rules.csrf.mode", typeof(ProtectionMode))]
        public const string protect_rules_csrf_mode = "protect.rules.csrf.mode";
        [ConfigKey("protect.rules.disabled_rules", typeof(string[]))]
        public const string protect_rules_disabled_rules = "protect.rules.disabled_rules";
        [ConfigKey("protect.rules.xxe.mode", typeof(ProtectionMode))]
        public const string protect_rules_xxe_mode = "protect.rules.xxe.mode";
        [ConfigKey("protect.samples.blocked", typeof(int))]
        public const string protect_samples_blocked = "protect.samples.blocked";
        [ConfigKey("protect.samples.blocked_at_perimeter", typeof(int))]
        public const string protect_samples_blocked_at_perimeter = "protect.samples.blocked_at_perimeter";
        [ConfigKey("protect.samples.exploited", typeof(int))]
        public const string protect_samples_exploited = "protect.samples.exploited";
        [ConfigKey("protect.samples.probed", typeof(int))]
        public const string protect_samples_probed = "protect.samples.probed";
        [ConfigKey("protect.samples.suspicious", typeof(int))]
        public const string protect_samples_suspicious = "protect.samples.suspicious";
        [ConfigKey("server.environment", typeof(ServerEnvironment))]
        public const string server_environment = "server.environment";
        [ConfigKey("server.name", typeof(string))]
        public const string server_name = "server.name";
        [ConfigKey("server.path", typeof(string))]
        public const string server_path = "server.path";
        [ConfigKey("server.tags", typeof(string))]
        public const string server_tags = "server.tags";
    }
}
