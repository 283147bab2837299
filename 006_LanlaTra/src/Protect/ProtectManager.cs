/*
 * Decides, per request, whether protect analysis runs, and forwards request events to the listener
 * collection. Initialize hands searcher settings to the rules and listeners and then calls
 * Configure. Configure reads the protect.enable flag and configures the rules, listeners and IP
 * whitelist, and it can run again later. OnRequestStart checks the enable flag, the request's
 * ProtectContext and the whitelist, marks whitelisted contexts and rethrows any pending block
 * exception before the listeners run. The later events go through ShouldIgnoreEvent, which reads
 * the ambient current request instead of the argument, so a context marked whitelisted at start
 * silences them for the rest of that request.
 */
using System.Collections.Generic;
using DalteNo;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Protect
{
    public class ProtectManager : IProtectManager
    {
        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;
        private readonly ProtectListenerCollection _listeners;
        private readonly ProtectRuleCollection _rules;

        /// <summary>
        /// Set only in Configure from "protect.enable". It defaults to false, so every event is
        /// ignored until Initialize or Configure has run.
        /// </summary>
        private bool _enabled;

        /// <summary>
        /// Consulted only in OnRequestStart; its verdict is kept on the request's ProtectContext as
        /// IsWhitelisted for the later events to read.
        /// </summary>
        private readonly IpWhitelist _ipWhitelist = new IpWhitelist();

        public ProtectManager(IConfiguration config, IRequestContext requestContext, ProtectRuleCollection rules,
            ProtectListenerCollection listeners)
        {
            _config = config;
            _requestContext = requestContext;
            _rules = rules;
            _listeners = listeners;
        }

        /// <summary>
        /// Searchers are configured on rules and listeners before Configure runs, so rule
        /// configuration happens after searcher settings are in place.
        /// </summary>
        public void Initialize(ProtectSettings protectSettings, AppCreationSettings appSettings, ProtectSearcherSettings searcherSettings)
        {
            _rules.ConfigureSearchers(searcherSettings);
            _listeners.ConfigureSearchers(searcherSettings);

            Configure(_config, protectSettings, appSettings);
        }

        public void Configure(IConfiguration config, ProtectSettings protectSettings, AppCreationSettings appSettings)
        {
            Logging.LogDebug(() => $"Configuring ProtectManager. Enabled: {_enabled}, {appSettings?.Protect?.ProtectionRules.Count} Protection rules.");

            _enabled = _config.GetBoolValue("protect.enable");
            _rules.Configure(_config, appSettings);
            _listeners.Configure(protectSettings, appSettings?.Protect);
            _ipWhitelist.Configure(protectSettings);

            Logging.LogInfo(() => $"ProtectManager configured. Enabled:{_enabled}. Number of Input Tracing Rules:{_rules.InputTracingRules.Count}.");
        }

        public void OnRequestStart(RequestContext request)
        {
            if (!_enabled)
            {
                return;
            }

            // A null request also lands here, because of the null-conditional, and only logs a
            // warning; no listener sees the request.
            var context = request?.ProtectContext;
            if (context == null)
            {
                Logging.LogWarning(() => "OnRequestStart:  ProtectContext was null, cancelling.  Url: " + request?.Uri);
                return; 
            }

            // Whitelisted requests return before the pending-block check and the listeners, and
            // the flag set below makes ShouldIgnoreEvent skip every later event for this context.
            if (_ipWhitelist.IsWhitelisted(context))
            {
                Logging.LogDebug(() =>
                    $"IP {context.RemoteIp}/{context.XForwardedForIp} on whitelist.  Disabling Protect Analysis.");
                context.IsWhitelisted = true;
                return;
            }
            
            // VirtualPatchManager stores its block exception here before throwing it, so a request
            // start reached again on the same context is blocked before any listener runs.
            if (request.ProtectContext.PendingBlockException != null)
            {
                Logging.LogVerbose(() => $"Detected pending block exception in PreRequestHandlerExecute: {request.ProtectContext.PendingBlockException}");
                throw request.ProtectContext.PendingBlockException;
            }
            
            _listeners.OnRequestStart(request);
        }

        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _listeners.OnRequestEnd(request, response);
        }

        public void OnFileUploadResolved(RequestContext request, string fileName)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _listeners.OnFileUploadResolved(request, fileName);
        }

        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            _listeners.OnParameterResolved(request, parameterName, parameterValues);
        }

        public void OnBodyInputReceived(RequestContext request, List<BodyParsingInput> inputList)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            // Each parsed body input is forwarded as its own listener call, in list order; an
            // empty list forwards nothing.
            for (var i = 0; i < inputList.Count; i++)
            {
                _listeners.OnBodyInputReceived(request, inputList[i]);
            }
        }

        /// <summary>
        /// Returns true, meaning skip, when protect is disabled, when the current request has no
        /// ProtectContext, or when OnRequestStart marked that context whitelisted.
        /// </summary>
        public bool ShouldIgnoreEvent()
        {
            if (!_enabled)
            {
                return true;
            }

            // If there is no ProtectContext it "shouldn't" happen but it seems to, so guard against it.
            var context = _requestContext.Current?.ProtectContext;
            if (context == null)
            {
                return true;
            }

            if (context.IsWhitelisted)
            {
                return true;
            }

            return false;
        }

        public bool NeedsToAnalyzeFullResponses()
        {
            if (!_enabled)
            {
                return false;
            }

            // ProtectRuleCollection.NeedsToAnalyzeFullResponses returns false, so this is false
            // whether or not protect is enabled.
            return _rules.NeedsToAnalyzeFullResponses();
        }
    }
}
