/*
 * Runs request protection by fanning request events out to pattern rules, an attack listener, bot,
 * IP denylist and virtual patch handlers, and an IP allowlist. Initialize must run first: it sets
 * up pattern searchers, reads the enable flag, then calls Configure. Each event is dropped when
 * protection is off, the request has no ProtectContext, or the request is allowlisted. Parameters
 * that arrive before request start are queued on the context and replayed from OnRequestStart.
 * Parameter values that parse as structured data go to body input handling instead of parameter
 * handling.
 */
using LanlaTra.Protect.Resources;
using DalteNo;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Protect.StructuredDataParsing;
using DalteNo.Configurations;
using DalteNo.Logs;
using LanlaTra.Platform;
using LanlaTra.Model;
using LanlaTra.Model.Http;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Protect.Rules;

namespace LanlaTra.Protect
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class ProtectManager : IProtectManager
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("ProtectManager");

        private readonly IConfiguration _config; 

        private readonly IRequestContext _requestContext;

        private readonly IAttackListener _attackListener;

        private readonly IBotBlockingHandler _botBlocker;

        private readonly IIpDenylistHandler _ipBlocker;

        private readonly IVirtualPatchHandler _virtualPatchHandler;

        private readonly IStructuredDataInputParser _structuredDataInputParser;

        private readonly ProtectRuleCollection _rules;

        /// <summary>
        /// Read once from "protect.enable" in Initialize. Configure can only switch it off, never
        /// back on, so turning protection on needs a restart.
        /// </summary>
        public bool Enabled { get; private set; }

        /// <summary>
        /// Created here rather than injected. It is configured only from protectSettings, and only
        /// when Configure runs with protection enabled.
        /// </summary>
        private readonly IpAllowlist _ipAllowlist = new IpAllowlist();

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
            _virtualPatchHandler = virtualPatchHandler;
            _structuredDataInputParser = structuredDataInputParser;
            _sensorsEnvironment = sensorsEnvironment;
            _searcherSettingsLoader = searcherSettingsLoader;
        }

        /// <summary>
        /// Searcher settings are built from the server's Protect feature config merged with local
        /// config, then shared by the rules, attack listener and bot blocker. Enabled must be set
        /// before Configure, because Configure branches on it.
        /// </summary>
        public void Initialize(ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
            var protectSearcherSettings = _sensorsEnvironment.ServerInfo.FeatureConfig.Features.Protect; 
            var searcherSettings = _searcherSettingsLoader.GetPatternSearcherSettings(protectSearcherSettings, _config);
            _rules.ConfigureSearchers(searcherSettings);
            _attackListener.ConfigureSearchers(searcherSettings);
            _botBlocker.ConfigureSearchers(searcherSettings);
            Enabled = _config.GetBoolValue("protect.enable");
            Configure(_config, protectSettings, appProtectSettings);
        }

        /// <summary>
        /// There are four cases. If protection is on but the settings say off, it is disabled and
        /// nothing is configured. If it is off but the settings say on, it only warns and stays
        /// off. If both are on, every handler is reconfigured. If both are off, nothing happens.
        /// </summary>
        public void Configure(IConfiguration config, ProtectSettings protectSettings, AppProtectSettings appProtectSettings)
        {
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
                Logger.Debug(() => $"Configuring ProtectManager with {appProtectSettings?.ProtectionRules.Count} protection rules.");
                Enabled = true;
                _rules.Configure(_config);
                _attackListener.Configure(protectSettings, appProtectSettings);
                _botBlocker.Configure(protectSettings, appProtectSettings);
                _ipBlocker.Configure(protectSettings, appProtectSettings);
                _virtualPatchHandler.Configure(protectSettings, appProtectSettings);
                _ipAllowlist.Configure(protectSettings);
                Logger.Info(() => $"ProtectManager configured with {_rules.InputTracingRules.Count} input tracing rules (Enabled: {Enabled}).");
            }
        }

        #region IRequestStartedListener

        /// <summary>
        /// An allowlisted request is marked IsAllowListed and RequestStarted is never set.
        /// ShouldIgnoreEvent then drops its later events, and its parameters stay queued.
        /// </summary>
        public void OnRequestStart(RequestData request)
        {
            if (!Enabled)
            {
                return;
            }

            var context = request?.ProtectContext;
            if (context == null)
            {
                Logger.Warn(() => "OnRequestStart:  ProtectContext was null, cancelling.  Url: " + request?.Uri);
                return;
            }

            if (_ipAllowlist.IsAllowlisted(context))
            {
                Logger.Debug(() => $"IP {context.RemoteIpAddress}/[{string.Join(", ", context.ForwardedIpAddresses.Select(f => f.ToString()))}] on allowlist.  Disabling Protect Analysis.");
                context.IsAllowListed = true;
                return;
            }

            // Setting this before the replay loop sends parameters that resolve from now on
            // straight to processing instead of into the queue.
            context.RequestStarted = true;

            Logger.Trace(() => $"ProtectManager: OnRequestStart, Request: {request.Uri ?? "null"}, qs: {request.QueryString}, {request.Headers?.Count()} headers");

            // The order is bot blocker, IP denylist, virtual patch, then queued parameters, then
            // the attack listener's start. So the attack listener receives replayed parameters
            // before its own OnRequestStart.
            _botBlocker.OnRequestStart(request);
            _ipBlocker.OnRequestStart(request);
            _virtualPatchHandler.OnRequestStart(request);

            // Queued parameters are replayed in the order they were added, each through the same
            // path as a live parameter event.
            for (var i = 0; i < context.ParametersPendingRequestStart.Count; i++)
            {
                var parameter = context.ParametersPendingRequestStart[i];
                ProcessParameterResolved(request, parameter.Item1, parameter.Item2);
            }

            _attackListener.OnRequestStart(request);
        }
        #endregion

        #region IRequestCompletedListener

        /// <summary>
        /// ShouldIgnoreEvent checks the ambient current request's context, not the request passed
        /// in.
        /// </summary>
        public void OnRequestEnd(RequestData request,  ResponseDefinition response)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            Logger.Trace(() => $"ProtectManager: OnRequestEnd, Request: {request?.Uri ?? response?.RequestUrl ?? "null"}, Response: {response?.ResponseStatus ?? "null"}.");
            _attackListener.OnRequestEnd(request, response);
        }
        #endregion

        #region IFileUploadListener

        public void OnFileUploadResolved(RequestData request, string fileName)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _attackListener.OnFileUploadResolved(request, fileName);
        }
        #endregion

        #region IParameterResolvedListener

        /// <summary>
        /// Here the passed request's own ProtectContext decides whether to process now or queue,
        /// unlike ShouldIgnoreEvent, which uses the ambient request.
        /// </summary>
        public void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            var context = request?.ProtectContext;
            if (!Enabled || context == null)
            {
                return;
            }

            // The order in which events happen, especially in multi-threaded applications is not always certain.  
            // We'll queue up parameter events that happen before the request starts, then process them with the request start event.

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
        /// The virtual patch handler always sees all raw values. The attack listener gets only
        /// values that did not parse as structured data. For example, with values ["a", "b"] where
        /// "b" parses into two parts, those parts go to body input and the attack listener gets
        /// ["a"]. If every value parses, the attack listener gets nothing for this parameter.
        /// </summary>
        private void ProcessParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _virtualPatchHandler.OnParameterResolved(request, parameterName, parameterValues);

            // With a single value, the original list is forwarded unchanged and no new list is
            // built.
            if (parameterValues.Count == 1)
            {
                // We'll construct a structured data representation of the parameter value string in case it contains encoded structured input parameters.
                // Most of the time it won't, and we'll consider the parameter as is.
                var structuredData = _structuredDataInputParser.ParseString(parameterValues[0]).ToList();
                if (structuredData.Count > 0)
                {
                    // This parameter contains structured data.  Pass them on for additional scanning later.
                    // We don't need to pass it along to any request listeners, either, so we'll just exit since the body processing will handle it.
                    OnBodyInputReceived(request, structuredData);
                    return;
                }
                
                // No structured data; pass the single item along as a parameter.
                _attackListener.OnParameterResolved(request, parameterName, parameterValues);
                return;
            }
            
            // Zero values also land here: the loop does nothing, and the guard below skips the
            // attack listener.
            var nonStructuredValues = new List<string>(parameterValues.Count);

            for (var i = 0; i < parameterValues.Count; i++)
            {
                var value = parameterValues[i];
                
                // We'll construct a structured data representation of the parameter value string in case it contains encoded structured input parameters.
                var structuredData = _structuredDataInputParser.ParseString(value).ToList();
                if (structuredData.Count > 0)
                {
                    OnBodyInputReceived(request, structuredData);
                    continue;
                }

                nonStructuredValues.Add(value);
            }

            if (nonStructuredValues.Count > 0)
            {
                _attackListener.OnParameterResolved(request, parameterName, nonStructuredValues);
            }
        }
        #endregion

        #region IBodyInputListener

        /// <summary>
        /// This is reached both from external body events and from parameter values that parsed as
        /// structured data. Each part is forwarded to the attack listener separately.
        /// </summary>
        public virtual void OnBodyInputReceived(RequestData request, IEnumerable<StructuredDataInputPart> inputList)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            foreach (var input in inputList)
            {
                _attackListener.OnBodyInputReceived(request, input);
            }
        }
        #endregion

        /// <summary>
        /// Events are ignored when protection is disabled, when there is no current request
        /// context, or when OnRequestStart marked the request as allowlisted.
        /// </summary>
        public bool ShouldIgnoreEvent()
        {
            if (!Enabled)
            {
                return true;
            }

            var context = _requestContext.Current?.ProtectContext;
            if (context == null)
            {
                return true;
            }

            if (context.IsAllowListed)
            {
                return true;
            }

            return false;
        }
    }
}
