/*
 * Gates Protect analysis of each request and forwards request events to the bot, IP denylist,
 * virtual patch and attack handlers. Initialize loads pattern-searcher settings once and reads the
 * local enable flag. Configure then applies server settings to the rules and handlers. Parameters
 * that arrive before OnRequestStart are buffered on the ProtectContext and replayed after the
 * start handlers run. The Enabled flag and the per-thread ProtectContext, including its allowlist
 * mark, decide whether each event is processed or dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using NLog;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.IpAddress;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.Resources;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Startup.Platform;
using LanlaTra.Instrumentation.DiagnosticTimings;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Central point for the collection of classes/methods responsible
    /// for Protect processing.
    /// </summary>
    public class ProtectManager : IProtectManager
    {
        /// <summary>
        /// One static logger is shared by every instance.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectManager");

        private readonly Common.Configurations.IConfiguration _config;
        /// <summary>
        /// ShouldIgnoreEvent reads the ProtectContext from here, while the event methods read it
        /// from their ProtectInfo argument.
        /// </summary>
        private readonly IThreadDataContainer _threadDataContainer;

        /// <summary>
        /// Held as the interface, though the constructor only accepts a WrappedAttackListener.
        /// </summary>
        private readonly LanlaTra.Product.Protect.RequestLifecycleListeners.IAttackListener _attackListener;
        private readonly LanlaTra.Product.Protect.RequestLifecycleListeners.IBotBlockingHandler _botBlocker;
        private readonly LanlaTra.Product.Protect.RequestLifecycleListeners.IIpDenylistHandler _ipBlocker;
        private readonly LanlaTra.Product.Protect.RequestLifecycleListeners.IVirtualPatchHandler _virtualPatchHandler;
        private readonly LanlaTra.Product.Protect.StructuredDataParsing.IStructuredDataInputParser _structuredDataInputParser;

        private readonly ProtectRuleCollection _rules;                      // orchestrates configuration of the rules

        private readonly LanlaTra.Product.Protect.Resources.ISearcherSettingsLoader _searcherSettingsLoader;

        /// <summary>
        /// This manager creates and owns the allowlist; Configure loads it from the protect
        /// settings and OnRequestStart checks it.
        /// </summary>
        private readonly IpAllowlist _ipAllowlist = new IpAllowlist();

        private readonly LanlaTra.Startup.Platform.ISensorsEnvironment _sensorsEnvironment;

        /// <summary>
        /// False until Initialize reads protect.enable. Configure can only turn it off, so only
        /// Initialize can turn it on.
        /// </summary>
        public bool Enabled { get; private set; }

        public ProtectManager(
            Common.Configurations.IConfiguration config,
            IThreadDataContainer threadDataContainer,
            ProtectRuleCollection rules,
            WrappedAttackListener attackListener,
            IBotBlockingHandler botBlocker,
            IIpDenylistHandler ipBlocker,
            IVirtualPatchHandler virtualPatchHandler,
            IStructuredDataInputParser structuredDataInputParser,
            ISensorsEnvironment sensorsEnvironment,
            ISearcherSettingsLoader searcherSettingsLoader
            )
        {

            _config = config;
            _threadDataContainer = threadDataContainer;

            _rules = rules;
            _attackListener = attackListener;
            _botBlocker = botBlocker;
            _ipBlocker = ipBlocker;
            _virtualPatchHandler = virtualPatchHandler;
            _structuredDataInputParser = structuredDataInputParser;
            _searcherSettingsLoader = searcherSettingsLoader;

            _sensorsEnvironment = sensorsEnvironment;
        }

        /// <summary>
        /// Configures the request analyzer based on the Agent configuration.
        /// </summary>
        public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            ProtectSearcherSettings searcherSettings;

            // Null-conditional access means a missing FeatureConfig or Features hands a null
            // protectFeatures to the loader instead of throwing.
            var serverFeatureConfig = _sensorsEnvironment.ServerInfo.FeatureConfig;
            var protectFeatures = serverFeatureConfig?.Features?.Protect;

            searcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(protectFeatures, _config);

            // The same settings object goes to the rules, the attack listener and the bot blocker
            // before any of them is configured.
            _rules.ConfigureSearchers(searcherSettings);
            _attackListener.ConfigureSearchers(searcherSettings);
            _botBlocker.ConfigureSearchers(searcherSettings);

            // Must be set before Configure, whose branches depend on the local flag.
            Enabled = _config.GetBoolValue("protect.enable");

            Configure(_config, protectSettings, appProtectSettings);

        }

        /// <summary>
        /// Configures the request analyzer based on the Agent configuration.
        /// </summary>
        public void Configure(Common.Configurations.IConfiguration config, ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {

            // Four cases: local on and server off turns Protect off; local off and server on only
            // warns; both on configures every handler; both off does nothing.
            if (Enabled && !protectSettings.Enabled)
            {
                // protect has been specifically disabled.
                Logger.Info(() => "Protect has been disabled.");
                Enabled = false;
                return;
            }

            if (!Enabled && protectSettings.Enabled)
            {
                Logger.Warn("Protect cannot be enabled without a restart.  Please restart to enable protect");
                return;
            }
            else if (Enabled && protectSettings.Enabled)
            {
                // protect remains enabled
                Logger.Debug(() => $"Configuring {nameof(ProtectManager)} with {appProtectSettings?.ProtectionRules?.Count} protection rules.");
                Enabled = true;

                // Handlers are configured only in the both-on branch, so a disabled manager never
                // has server rules applied to them.
                _rules.Configure(_config);
                _attackListener.Configure(protectSettings, appProtectSettings);
                _botBlocker.Configure(protectSettings, appProtectSettings);
                _ipBlocker.Configure(protectSettings, appProtectSettings);
                _virtualPatchHandler.Configure(protectSettings, appProtectSettings);
                // The allowlist gets only the protect settings, not the app settings.
                _ipAllowlist.Configure(protectSettings);

                Logger.Info(() => $"{nameof(ProtectManager)} configured with {_rules.InputTracingRules.Count} input tracing rules (Enabled: {Enabled}).");
            }

            return;
        }

        /// <summary>
        /// Called at the START of a request.
        /// </summary>
        public void OnRequestStart(ProtectInfo protectInfo)
        {
            // Checked before the null-context test, so a disabled manager returns without logging.
            if (!Enabled)
            {
                return;
            }

            var request = protectInfo.RequestData;
            var protectContext = protectInfo.ProtectContext;

            // Pending parameters are copied into this list, so replay iterates a separate list
            // rather than the context's own collection.
            var pendingParams = new List<(string Key, IList<string> Values)>();

            var count = 0;

            // With no context, RequestStarted is never set and nothing is replayed.
            if (protectContext == null)
            {
                Logger.Warn(() => $"OnRequestStart: ProtectContext was null, cancelling.  Url: {request?.Uri ?? "<null>"}");
                return;
            }

            // An allowlisted request is marked and returns before RequestStarted is set. Later
            // events are then dropped by ShouldIgnoreEvent, while OnParametersResolved keeps
            // buffering parameters that are never replayed.
            if (_ipAllowlist.IsAllowlisted(protectContext))
            {
                Logger.Debug(() => $"IP {protectContext.RemoteIpAddress}/[{String.Join(", ", protectContext.ForwardedIpAddresses.Select(f => f.ToString()))}] on allowlist.  Disabling Protect Analysis.");

                protectContext.IsAllowListed = true;

                return;
            }
            // Set before the replay, so any OnParametersResolved call from here on processes
            // parameters directly instead of buffering them.
            protectContext.RequestStarted = true;

            Logger.Trace(() => $"ProtectManager: OnRequestStart, Request: {request?.Uri ?? "<null>"}, qs: {request?.QueryString ?? "<null>"}, {request?.Headers?.Count() ?? -1} headers");

            // The bot, denylist and virtual patch handlers see the request start before buffered
            // parameters are replayed. The attack listener's start runs last, after it has
            // received them.
            _botBlocker.OnRequestStart(protectInfo);
            _ipBlocker.OnRequestStart(protectInfo);
            _virtualPatchHandler.OnRequestStart(protectInfo);

            for (count = 0; count < protectContext.ParametersPendingRequestStart.Count; count++)
            {
                pendingParams.Add(protectContext.ParametersPendingRequestStart[count]);
            }

            // Replayed parameters go through the same path as ones resolved after the start,
            // including the ShouldIgnoreEvent check.
            ProcessParameterResolved(protectInfo, pendingParams);

            _attackListener.OnRequestStart(protectInfo);
            return;
        }

        /// <summary>
        /// Called at the END of a request.
        /// </summary>
        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            // Relies on the thread's ProtectContext, not the one in protectInfo, to decide whether
            // to skip.
            if (ShouldIgnoreEvent())
            {
                return;
            }

            Logger.Trace(() => $"ProtectManager: OnRequestEnd, Request: {protectInfo.RequestData?.Uri ?? response?.RequestUrl ?? "null"}, Response: {response?.ResponseStatus ?? "null"}.");

            _attackListener.OnRequestEnd(protectInfo, response);
        }

        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string Key, IList<string> Values)> parameters)
        {
            var protectContext = protectInfo.ProtectContext;

            if (!Enabled || protectContext == null)
            {
                return;
            }

            // Before the request starts, parameters are stored on the context so OnRequestStart
            // can replay them in arrival order.
            if (!protectContext.RequestStarted)
            {
                foreach (var parameter in parameters)
                {
                    protectContext.AddPendingParameter(parameter.Key, parameter.Values);
                }
            }
            else
            {
                ProcessParameterResolved(protectInfo, parameters);
            }
        }

        /// <summary>
        /// Each parameter goes first to the virtual patch handler, then through the structured-data
        /// parser. Parsed parts are collected for the body-input path, and parameters with unparsed
        /// values for the plain-parameter path. For example, if one of two values yields parts and
        /// the other yields none, the first value's parts go to jsonInputs and the whole parameter,
        /// both values included, goes to nonJsonInputs.
        /// </summary>
        private void ProcessParameterResolved(ProtectInfo protectInfo, IEnumerable<(string Key, IList<string> Values)> parameters)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            List<StructuredDataInputPart> jsonInputs = new List<StructuredDataInputPart>();
            List<(string Key, IList<string> Values)> nonJsonInputs = new List<(string Key, IList<string> Values)>();
            foreach (var parameter in parameters)
            {
                List<StructuredDataInputPart> inputParts;

                _virtualPatchHandler.OnParameterResolved(protectInfo, parameter.Key, parameter.Values);

                switch (parameter)
                {
                    // A single value is parsed once; if it yields no parts, the whole parameter is
                    // treated as plain input.
                    case var p when parameter.Values.Count == 1: // attempt to parse as JSON
                        inputParts = _structuredDataInputParser.ParseString(parameter.Values[0]).ToList();
                        if (inputParts.Count == 0) nonJsonInputs.Add(parameter);
                        break;
                    // Zero or several values land here; with zero values the loop does nothing and
                    // the parameter reaches neither list.
                    default: // a list of single parameters
                        inputParts = new List<StructuredDataInputPart>();
                        List<string> nonStructuredValues = new List<string>(parameter.Values.Count);
                        for (int i = 0; i < parameter.Values.Count; i++)
                        {
                            var value = parameter.Values[i];
                            var structuredDataInputParts = _structuredDataInputParser.ParseString(value).ToList();
                            if (structuredDataInputParts.Count > 0)
                            {
                                inputParts.AddRange(structuredDataInputParts);
                            }
                            else
                            {
                                nonStructuredValues.Add(value);
                            }
                        }
                        // One unparsed value is enough to send the entire parameter, with its
                        // structured values too, to the plain-parameter path.
                        if (nonStructuredValues.Count > 0) nonJsonInputs.Add(parameter);

                        break;
                }

                switch (inputParts)
                {
                    // Empty results are skipped so jsonInputs only grows with real parts.
                    case var ip when ip.Count > 0:
                        jsonInputs.AddRange(inputParts);
                        break;
                }
            }

            // Each batch makes at most one call per path, with structured parts delivered before
            // plain parameters.
            if (jsonInputs.Count > 0) _attackListener.OnBodyInputsReceived(protectInfo, jsonInputs);
            if (nonJsonInputs.Count > 0) _attackListener.OnParametersResolved(protectInfo, nonJsonInputs);
        }

        /// <summary>
        /// Virtual, so a subclass can change how body inputs are forwarded.
        /// </summary>
        public virtual void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputList)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _attackListener.OnBodyInputsReceived(protectInfo, inputList);
        }

        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _attackListener.OnFileUploadsResolved(protectInfo, fileNames);
        }

        /// <summary>
        /// ignore if protect is disabled.
        /// </summary>
        public bool ShouldIgnoreEvent()
        {
            // An event is ignored when Protect is off, when the thread has no context, or when the
            // request was allowlisted.
            if (!Enabled)
            {

                return true;
            }

            // Relies on the thread's data holding the context of the request currently being
            // processed.
            var protectContext = _threadDataContainer.ThreadData.ProtectContext;

            if (protectContext == null)
            {
                return true;
            }

            if (protectContext.IsAllowListed)
            {
                return true;
            }

            return false;
        }
    }
}
