using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.TeamServerMessages.ServerStartup;
using LanlaTra.Instrumentation.DiagnosticTimings;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.IpAddress;
using LanlaTra.Product.Protect.Resources;
using LanlaTra.Product.Protect.RequestLifecycleListeners;
using LanlaTra.Product.Protect.Rules;
using LanlaTra.Product.Protect.StructuredDataParsing;
using LanlaTra.Startup.Platform;
using NLog;
using DalteNo.Protect.Resources;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect
{
    /// <summary>
    /// Coordinates Protect for each request. Blocking handlers and the attack listener only see
    /// events while Enabled is true and the request's ProtectContext is present and not
    /// allowlisted.
    /// </summary>
    public class ProtectManager : IProtectManager
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ProtectManager");

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IAttackListener _attackListener;
        private readonly IBotBlockingHandler _botBlocker;
        private readonly IIpDenylistHandler _ipBlocker;
        private readonly IVirtualPatchHandler _virtualPatchHandler;
        private readonly IStructuredDataInputParser _structuredDataInputParser;
        private readonly ProtectRuleCollection _rules;
        /// <summary>
        /// Created here rather than injected. It holds no entries until Configure passes server
        /// settings to it.
        /// </summary>
        private readonly IpAllowlist _ipAllowlist = new IpAllowlist();
        private readonly ISearcherSettingsLoader _searcherSettingsLoader;
        private readonly ISensorsEnvironment _sensorsEnvironment;

        /// <summary>
        /// Is Protect enabled.  dependent on server config.
        /// </summary>
        public bool Enabled { get; private set; }

        public ProtectManager(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            ProtectRuleCollection rules,
            WrappedAttackListener attackListener,
            IBotBlockingHandler botBlocker,
            IIpDenylistHandler ipBlocker,
            IVirtualPatchHandler virtualPatchHandler,
            IStructuredDataInputParser structuredDataInputParser,
            ISensorsEnvironment sensorsEnvironment,
            ISearcherSettingsLoader searcherSettingsLoader)
        {
            this._config = config;
            this._threadDataContainer = threadDataContainer;
            this._attackListener = attackListener;
            this._botBlocker = botBlocker;
            this._ipBlocker = ipBlocker;
            this._virtualPatchHandler = virtualPatchHandler;
            this._structuredDataInputParser = structuredDataInputParser;
            this._rules = rules;
            this._searcherSettingsLoader = searcherSettingsLoader;
            this._sensorsEnvironment = sensorsEnvironment;
        }

        /// <summary>
        /// Allows the sensor to initialize protect prior to full application startup.
        /// We want to parse protect settings from the TS "Unique" section, but we don't have any
        /// TS hooks into the timing of loading "unique settings" vs disabling LiveApplication.
        ///
        /// We need to initialize protect in order to configure hooks that are not part and protect,
        /// but required for hooks which are and we need to do this before "hookless instrumentation",
        /// which is normally completed after LiveApplication is initialized, has been disabled and
        /// the "Unique settings" cannot be updated.
        ///
        /// Unfortunately there does not appear to be a better way to do this given the current state of things.
        /// </summary>
        /// <param name="protectSettings"></param>
        /// <param name="appProtectSettings"></param>
        public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            // Either level of the feature config may be null, so the loader can receive null
            // features.
            ProtectFeatures features = _sensorsEnvironment.ServerInfo.FeatureConfig?.Features?.Protect;
            ProtectSearcherSettings searcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(features, _config);

            // Only the local setting can turn Enabled on. Configure below can only keep it on or
            // turn it off, so this must be set before Configure runs.
            Enabled = _config.GetBoolValue("protect.enable");
            // Searchers are configured even if Configure then disables Protect.
            _rules.ConfigureSearchers(searcherSettings);
            _attackListener.ConfigureSearchers(searcherSettings);
            _botBlocker.ConfigureSearchers(searcherSettings);
            Configure(_config, protectSettings, appProtectSettings);
        }


        /// <summary>
        /// Configures the protect manger.  This method can be run multiple times, subsequent runs will be used to update protect
        /// configuration (primarily rules).
        /// </summary>
        /// <param name="config">the sensor settings. </param>
        /// <param name="protectSettings">config settings from the TS in the server-feature-info message. </param>
        /// <param name="appProtectSettings">Protection settings from the TS from the initial app-create message.</param>
        public void Configure(IConfiguration config, ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            // Server settings that disable Protect switch it off at once, even when the local
            // setting enabled it.
            if (!protectSettings.Enabled)
            {
                if (Enabled)
                {
                        Logger.Info(() => "Protect has been disabled.");
                    Enabled = false;

                    return;
                }
            }

            // Turning Protect back on at runtime is refused. Only Initialize can set Enabled to
            // true, so a restart is needed.
            if (!Enabled && protectSettings.Enabled)
            {
                Logger.Warn("Protect cannot be enabled without a restart.  Please restart to enable protect");
                return;
            }

            // This covers the case where both flags are off. Past this point both are true.
            if (!Enabled || !protectSettings.Enabled)
            {
                return;
            }

            Logger.Debug(() => $"Configuring ProtectManager with {appProtectSettings?.ProtectionRules?.Count} protection rules.");

            Enabled = true;

            _rules.Configure(_config);
            _attackListener.Configure(protectSettings, appProtectSettings);
            _botBlocker.Configure(protectSettings, appProtectSettings);
            _ipBlocker.Configure(protectSettings, appProtectSettings);
            _virtualPatchHandler.Configure(protectSettings, appProtectSettings);
            _ipAllowlist.Configure(protectSettings);
            Logger.Info(() => $"ProtectManager configured with {_rules.InputTracingRules.Count} input tracing rules (Enabled: {Enabled}).");
        }

        /// <summary>
        /// Called at the start of an HTTP Request.
        /// </summary>
        public void OnRequestStart(ProtectInfo protectInfo)
        {
            if (!Enabled)
            {
                return;
            }

            var request = protectInfo.RequestData;
            var protectContext = protectInfo.ProtectContext;
            // Without a context there is nowhere to record request state, so the request goes
            // unanalyzed.
            if (protectContext is null)
            {
                Logger.Warn(() => $"OnRequestStart: ProtectContext was null, cancelling.  Url: {request?.Uri ?? "<null>"}");
                return;
            }

            // This runs before RequestStarted is set and before any handler runs. Allowlisted
            // requests therefore skip blocking and analysis entirely.
            if (_ipAllowlist.IsAllowlisted(protectContext))
            {
                Logger.Debug(() => $"IP {protectContext.RemoteIpAddress}/[{string.Join(", ", protectContext.ForwardedIpAddresses.Select(f => f.ToString()))}] on allowlist.  Disabling Protect Analysis.");
                // ShouldIgnoreEvent reads this flag, so later events for this request are dropped
                // too.
                protectContext.IsAllowListed = true;
                return;
            }

            protectContext.RequestStarted = true;
            Logger.Trace(() => $"ProtectManager: OnRequestStart, Request: {request?.Uri ?? "<null>"}, qs: {request?.QueryString ?? "<null>"}, {request?.Headers?.Count() ?? -1} headers");

            // Blocking handlers see the request before any buffered parameters are analyzed.
            _botBlocker.OnRequestStart(protectInfo);
            _ipBlocker.OnRequestStart(protectInfo);
            _virtualPatchHandler.OnRequestStart(protectInfo);

            // Parameters that arrived before the request started are copied out and replayed now.
            // RequestStarted is already true, so new arrivals are no longer buffered.
            var parameters = new List<(string, IList<string>)>();
            for (int i = 0; i < protectContext.ParametersPendingRequestStart.Count; i++)
            {
                parameters.Add(protectContext.ParametersPendingRequestStart[i]);
            }

            ProcessParameterResolved(protectInfo, parameters);
            // Runs after the buffered parameters have been passed on.
            _attackListener.OnRequestStart(protectInfo);
        }

        /// <summary>
        /// Called at the end of an HTTP request.
        /// </summary>
        public void OnRequestEnd(ProtectInfo protectInfo, ResponseDefinition response)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            Logger.Trace(() => $"ProtectManager: OnRequestEnd, Request: {protectInfo.RequestData?.Uri ?? response?.RequestUrl ?? "null"}, Response: {response?.ResponseStatus ?? "null"}.");
            _attackListener.OnRequestEnd(protectInfo, response);
        }

        /// <summary>
        /// Called when query or request parameters are resolved.
        /// </summary>
        public void OnParametersResolved(ProtectInfo protectInfo, IEnumerable<(string /*name*/ , IList<string>/*values*/)> parameters)
        {
            var protectContext = protectInfo.ProtectContext;
            if (!Enabled || protectContext is null)
            {
                return;
            }

            // Parameters can be resolved before OnRequestStart. They are queued on the context so
            // that OnRequestStart can replay them.
            if (!protectContext.RequestStarted)
            {
                foreach (var param in parameters)
                {
                    protectContext.AddPendingParameter(param.Item1, param.Item2);
                }

                return;
            }

            ProcessParameterResolved(protectInfo, parameters);
        }

        private void ProcessParameterResolved(ProtectInfo protectInfo, IEnumerable<(string /*name*/ , IList<string>/*values*/)> parameters)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            var structuredInputParts = new List<StructuredDataInputPart>();
            var flattenedParameters = new List<(string, IList<string>)>();

            foreach (var param in parameters)
            {
                var paramName = param.Item1;
                var paramValues = param.Item2;
                // The virtual patch handler sees every parameter, including ones with no values
                // and ones that are later expanded as structured data.
                _virtualPatchHandler.OnParameterResolved(protectInfo, paramName, paramValues);
                switch (paramValues.Count)
                {
                    // A parameter with no values has nothing to analyze, so it is not forwarded to
                    // the attack listener.
                    case 0:
                        continue;
                    case 1:
                        // See if the value uses a structured data format that we can expand and include.
                        var structuredInputs = _structuredDataInputParser.ParseString(paramValues[0]).ToList();
                        if (structuredInputs.Count > 0)
                        {
                            structuredInputParts.AddRange(structuredInputs);
                        }
                        else
                        {
                            // A single value is forwarded as a plain parameter only when it yields
                            // no structured parts. Otherwise only its parts are forwarded.
                            flattenedParameters.Add(param);
                        }

                        continue;

                    default:
                        // Else: to below
                        break;
                }

                // Some applications may dynamically concatenate multiple query parameters into a
                // single string list element. So we will check each parameter value to see if
                // it parses as a structured data string. If it does, we will add them to the
                // structured input parts. If any value does not, the parameter is kept as a
                // regular parameter.
                var combinedValues = new List<string>(paramValues.Count);
                string paramValue;
                for (int i = 0; i < paramValues.Count; i++)
                {
                    paramValue = paramValues[i];
                    var structuredParameters = _structuredDataInputParser.ParseString(paramValue).ToList();
                    if (structuredParameters.Count > 0)
                    {
                        structuredInputParts.AddRange(structuredParameters);
                    }
                    else
                    {
                        combinedValues.Add(paramValue);
                    }
                }

                // combinedValues is used only for its count. If any value failed to parse, the
                // whole original parameter is forwarded with all of its values. For example, with
                // values [s1, s2], where s1 yields parts and s2 yields none, s1's parts go to body
                // inputs and the parameter goes on with both s1 and s2.
                if (combinedValues.Count > 0)
                {
                    flattenedParameters.Add(param);
                }
            }

            // Structured parts are reported before plain parameters, and each call happens only
            // when its list is non-empty.
            if (structuredInputParts.Count > 0)
            {
                _attackListener.OnBodyInputsReceived(protectInfo, structuredInputParts);
            }

            if (flattenedParameters.Count > 0)
            {
                _attackListener.OnParametersResolved(protectInfo, flattenedParameters);
            }
        }

        /// <summary>
        /// Called when body inputs are resolved.
        /// </summary>
        public virtual void OnBodyInputsReceived(ProtectInfo protectInfo, IEnumerable<StructuredDataInputPart> inputList)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _attackListener.OnBodyInputsReceived(protectInfo, inputList);
        }

        /// <summary>
        /// Called when file names are read in a multipart HTTP request.
        /// </summary>
        public void OnFileUploadsResolved(ProtectInfo protectInfo, IList<string> fileNames)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _attackListener.OnFileUploadsResolved(protectInfo, fileNames);
        }

        /// <summary>
        /// Do we proceed with Protect analysis of this event?
        /// </summary>
        public bool ShouldIgnoreEvent()
        {
            if (!Enabled)
            {
                return true;
            }

            // Reads the context from thread data, not from a passed ProtectInfo. Events therefore
            // apply to whatever request the current thread holds.
            var threadData = this._threadDataContainer.ThreadData;
            var protectContext = threadData.ProtectContext;
            if (protectContext is null)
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
