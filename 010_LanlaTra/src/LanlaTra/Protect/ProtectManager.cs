/*
 * Coordinates request-protection analysis for each request. Initialize builds pattern-searcher
 * settings, hands them to the rule collection, attack listener and bot blocker, reads the enable
 * flag and then runs Configure, which pushes protect settings to each handler and the IP
 * allowlist. During a request, OnRequestStart checks the allowlist, starts bot, denylist and
 * virtual-patch work, replays parameters that arrived early, and then starts the attack listener.
 * Parameter values are split into structured-data parts, sent as body input, or plain values, sent
 * as a parameter event. Enabled and the ProtectContext flags RequestStarted and IsAllowListed
 * decide whether each event is handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Platform;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Protect.Resources;
using LanlaTra.Protect.Rules;
using LanlaTra.Protect.StructuredDataParsing;


namespace LanlaTra.Protect
{
    /// <summary>
    /// Inject into consumers of ProtectManager
    /// </summary>
    public class ProtectManager : IProtectManager
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProtectManager");

        /// <summary>
        /// Set from configuration only in Initialize and cleared in Configure; Configure never sets
        /// it from false to true, so it starts false until Initialize runs.
        /// </summary>
        public bool Enabled { get; private set; }

        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;
        /// <summary>
        /// Created here rather than injected; Configure loads it from ProtectSettings and
        /// OnRequestStart consults it once per request.
        /// </summary>
        private readonly IpAllowlist _ipAllowlist = new IpAllowlist();
        private readonly IAttackListener _attackListener;
        private readonly IBotBlockingHandler _botBlocker;
        private readonly IIpDenylistHandler _ipBlocker;
        private readonly IVirtualPatchHandler _virtualPatchHandler;
        private readonly IStructuredDataInputParser _structuredDataInputParser;
        private readonly ProtectRuleCollection _rules;
        private readonly ISearcherSettingsLoader _searcherSettingsLoader;
        private readonly ISensorsEnvironment _sensorsEnvironment;

        public ProtectManager(
            IConfiguration config,
            IRequestContext requestContext,
            ProtectRuleCollection rules,
            IAttackListener attackListener,
            IBotBlockingHandler botBlocker,
            IIpDenylistHandler ipBlocker,
            IVirtualPatchHandler virtualPatchHandler,
            IStructuredDataInputParser structuredDataInputParser,
            ISensorsEnvironment sensorsEnvironment,
            ISearcherSettingsLoader searcherSettingsLoader)
        {
            _config = config;
            _requestContext = requestContext;
            _rules = rules;
            _attackListener = attackListener;
            _botBlocker = botBlocker;
            _ipBlocker = ipBlocker;
            _structuredDataInputParser = structuredDataInputParser;
            _sensorsEnvironment = sensorsEnvironment;
            _virtualPatchHandler = virtualPatchHandler;
            _searcherSettingsLoader = searcherSettingsLoader;
        }

        /// <summary>
        /// Initialize the protect manager.
        /// </summary>
        public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            var features = _sensorsEnvironment.ServerInfo.FeatureConfig.Features.Protect;
            // Settings come from the server's protect feature config combined with local
            // configuration, and the same object is shared by all three consumers below.
            var searcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(features, _config);

            // configure attack listener search
            _rules.ConfigureSearchers(searcherSettings);
            _attackListener.ConfigureSearchers(searcherSettings);
            _botBlocker.ConfigureSearchers(searcherSettings);

            // The possibility of live updating is why we check the config here and not before, e.g. in the ctor
            var enableProtect = _config.GetBoolValue("protect.enable");
            // Must be assigned before Configure, whose branches all depend on the current value of
            // Enabled.
            Enabled = enableProtect;

            Configure(_config, protectSettings, appProtectSettings);
        }

        /// <summary>
        /// Configure the ProtectManager based on given rule objects.
        /// This is used both when initializing the ProtectManager and when
        /// new rules are sent from TeamServer.
        /// </summary>
        public void Configure(IConfiguration config, ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            // Cases: on and settings off disables and stops; off and settings on only warns; on
            // and on reconfigures every handler; off and off matches no branch and does nothing.
            if (Enabled && !protectSettings.Enabled)
            {
                Logger.Info(() => "Protect has been disabled.");
                Enabled = false;
                return;
            }

            if (!Enabled && protectSettings.Enabled)
            {
                Logger.Warn("Protect cannot be enabled without a restart.  Please restart to enable protect");
                return;
            }

            if (Enabled && protectSettings.Enabled)
            {
                Logger.Debug(() => $"Configuring ProtectManager with {appProtectSettings?.ProtectionRules?.Count} protection rules.");
                Enabled = true;

                _rules.Configure(_config);

                // Each handler receives both setting objects, while the allowlist below takes only
                // ProtectSettings.
                _attackListener.Configure(protectSettings, appProtectSettings);
                _botBlocker.Configure(protectSettings, appProtectSettings);
                _ipBlocker.Configure(protectSettings, appProtectSettings);
                _virtualPatchHandler.Configure(protectSettings, appProtectSettings);
                _ipAllowlist.Configure(protectSettings);

                Logger.Info(() => $"ProtectManager configured with {_rules.InputTracingRules.Count} input tracing rules (Enabled: {Enabled}).");
            }
        }

        /// <summary>
        /// Called when a new Http request is received.
        /// Note, this is called at the beginning by the container,
        /// before the first OnParameterResolved event (frequently called duing the dispatch).
        /// </summary>
        public void OnRequestStart(RequestData request)
        {
            if (!Enabled)
                return;

            var context = request?.ProtectContext;
            // A null request or missing ProtectContext is logged and skipped, so no handler sees
            // this request start.
            if (context == null)
            {
                Logger.Warn(() => $"OnRequestStart:  ProtectContext was null, cancelling.  Url: {request?.Uri}");
                return;
            }

            // An allowlisted request is flagged and RequestStarted stays false, so later
            // parameters keep being queued by OnParameterResolved and ShouldIgnoreEvent drops the
            // other events for it.
            if (_ipAllowlist.IsAllowlisted(context))
            {
                Logger.Debug(() => $"IP {context.RemoteIpAddress}/[{string.Join(", ", context.ForwardedIpAddresses.Select(f => f.ToString()))}] on allowlist.  Disabling Protect Analysis.");
                context.IsAllowListed = true;
                return;
            }

            // Set before the replay below, so parameters resolved from now on are processed
            // directly instead of queued.
            context.RequestStarted = true;
            Logger.Trace(() => $"ProtectManager: OnRequestStart, Request: {request.Uri ?? "null"}, qs: {request.QueryString}, {request.Headers?.Count()} headers");

            // Start all bot blocking work before parameters are available
            _botBlocker.OnRequestStart(request);
            _ipBlocker.OnRequestStart(request);
            // Apply virtual patches to request headers
            _virtualPatchHandler.OnRequestStart(request);

            // Replays, in arrival order, the parameters OnParameterResolved queued before the
            // request started; this runs after the header-level handlers and before the attack
            // listener's own start.
            for (var i = 0; i < context.ParametersPendingRequestStart.Count; i++)
            {
                var param = context.ParametersPendingRequestStart[i];
                ProcessParameterResolved(request, param.Item1, param.Item2);
            }
            _attackListener.OnRequestStart(request);
        }

        /// <summary>
        /// Called when the Http response is sent to the browser/client.
        /// </summary>
        public void OnRequestEnd(RequestData request, ResponseDefinition response)
        {
            // ShouldIgnoreEvent inspects the current request from the request context, not the
            // request argument passed here.
            if (ShouldIgnoreEvent())
                return;

            Logger.Trace(() => $"ProtectManager: OnRequestEnd, Request: {request?.Uri ?? response?.RequestUrl ?? "null"}, Response: {response?.ResponseStatus ?? "null"}.");

            _attackListener.OnRequestEnd(request, response);
        }

        /// <summary>
        /// Called when file upload has been processed
        /// </summary>
        public void OnFileUploadResolved(RequestData request, string fileName)
        {
            if (ShouldIgnoreEvent())
                return;

            _attackListener.OnFileUploadResolved(request, fileName);
        }

        /// <summary>
        /// Called when a request input is processed by a data handler
        /// </summary>
        public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            var context = request?.ProtectContext;

            if (!Enabled || context == null)
                return;

            // Parameters can resolve before OnRequestStart; until then they are stored on the
            // context and replayed there.
            if (context.RequestStarted)
            {
                ProcessParameterResolved(request, parameterName, parameterValues);
            }
            else
            {
                context.AddPendingParameter(parameterName, parameterValues);
            }
        }

        /// <summary>
        /// Virtual patches see the raw values first. A value the parser breaks into parts goes to
        /// OnBodyInputReceived; the rest go to the attack listener as a named parameter.
        /// </summary>
        private void ProcessParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            if (ShouldIgnoreEvent())
                return;

            _virtualPatchHandler.OnParameterResolved(request, parameterName, parameterValues);

            // With one value, a non-empty parse sends only the parts as body input and the named
            // parameter event is skipped; otherwise the original list is passed unchanged.
            if (parameterValues.Count == 1)
            {
                var parsedStructuredDataValue = _structuredDataInputParser.ParseString(parameterValues[0]).ToList();
                if (parsedStructuredDataValue.Count > 0)
                {
                    // handle as parsed structured data
                    OnBodyInputReceived(request, parsedStructuredDataValue);

                    return;
                }

                _attackListener.OnParameterResolved(request, parameterName, parameterValues);
                return;
            }

            // prepare data - "tokenize" all json-like objects for cross matching
            var parsedValues = new System.Collections.Generic.List<string>(parameterValues.Count);

            for (var i = 0; i < parameterValues.Count; ++i)
            {
                var value = parameterValues[i];

                // fragment json data into tokens
                var parsedInput = _structuredDataInputParser.ParseString(value).ToList();
                if (parsedInput.Count > 0)
                {
                    OnBodyInputReceived(request, parsedInput);
                    continue;
                }

                parsedValues.Add(value);
            }

            // If every value parsed into parts, no parameter event is raised at all.
            if (parsedValues.Count > 0)
                _attackListener.OnParameterResolved(request, parameterName, parsedValues);
        }

        /// <summary>
        /// Each part is passed to the attack listener as a separate event, in enumeration order.
        /// </summary>
        public virtual void OnBodyInputReceived(RequestData request, IEnumerable<StructuredDataInputPart> inputList)
        {
            if (ShouldIgnoreEvent())
                return;

            foreach (var input in inputList)
            {
                _attackListener.OnBodyInputReceived(request, input);
            }
        }

        /// <summary>
        /// True when protect is disabled, there is no current request or ProtectContext, or the
        /// request was allowlisted in OnRequestStart.
        /// </summary>
        public bool ShouldIgnoreEvent()
        {
            if (!Enabled)
                return true;

            var request = _requestContext.Current;
            var context = request?.ProtectContext;
            if (context == null)
                return true;

            if (context.IsAllowListed)
                return true;

            return false;
        }
    }
}
