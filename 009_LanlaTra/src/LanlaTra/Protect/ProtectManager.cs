using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Protect.IpAddress;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Model;
using System.Collections.Generic;

namespace LanlaTra.Protect
{
    /// <summary>
    /// Main object for Protect.
    /// Owns all objects for rule validation and listeners.
    /// Handles routing all events to the right classes.
    /// </summary>
    public class ProtectManager : IProtectManager
    {
        /// <summary>
        /// From Configuration, protect.enable
        /// </summary>
        private bool enabled = false;

        private readonly IConfiguration ProtectManagerConfig;
        private readonly IRequestContext ProtectionContext;

        #region helper objects
        private readonly IpWhitelist ipWhitelist = new IpWhitelist();
        private readonly ProtectListenerCollection listeners;
        private readonly ProtectRuleCollection rules;
        #endregion


        public ProtectManager(
            IConfiguration config, 
            IRequestContext requestContext,
            ProtectRuleCollection rules,
            ProtectListenerCollection listeners)
        {
            ProtectManagerConfig = config;
            this.ProtectionContext = requestContext;
            this.rules = rules;
            this.listeners = listeners;
        }

        /// <summary>
        /// Should be called with all the rule config, handlers, etc.
        /// </summary>
        public void Initialize(ProtectSettings protectSettings, AppCreationSettings appSettings, ProtectSearcherSettings searcherSettings)
        {
            // Searchers are configured before Configure runs, so rules and listeners already have
            // their searcher settings when they receive their rule settings.
            rules.ConfigureSearchers(searcherSettings);
            listeners.ConfigureSearchers(searcherSettings);
            Configure(ProtectManagerConfig, protectSettings, appSettings);
        }

        /// <summary>
        /// Configures the ProtectManager.
        /// </summary>
        /// <param name="config">Top Level Agent configuration</param>
        /// <param name="protectSettings">Used for blacklist settings</param>
        /// <param name="appSettings">All the settings for individual rules</param>
        public void Configure(IConfiguration config, ProtectSettings protectSettings, AppCreationSettings appSettings)
        {
            Logging.LogDebug(() => $"Configuring {nameof(ProtectManager)}. Enabled: {enabled}, {appSettings?.Protect?.ProtectionRules.Count} Protection rules.");

            // Because enabled is read from the agent configuration each time Configure runs,
            // calling Configure again can switch Protect on or off at runtime.
            enabled = config.GetBoolValue("protect.enable");

            rules.Configure(ProtectManagerConfig, appSettings);
            // appSettings may be null, in which case the listeners receive null app settings.
            listeners.Configure(protectSettings, appSettings?.Protect);

            ipWhitelist.Configure(protectSettings);

            Logging.LogInfo(() => $"{nameof(ProtectManager)} configured. Enabled:{enabled}. Number of Input Tracing Rules:{rules.InputTracingRules.Count}.");
        }

        /// <summary>
        /// Receives the request start method and routes them
        /// to all appropriate handlers.
        /// </summary>
        /// <param name="request">Contains all data about a specific request</param>
        public void OnRequestStart(RequestContext request)
        {
            // This is the only event that checks enabled directly instead of calling
            // ShouldIgnoreEvent. ShouldIgnoreEvent would always return true here, because
            // IsWhitelisted has not been set yet and the current context may not be in place.
            if (!enabled)
            {
                return;
            }

            // The request itself may be null, so the null-conditional is needed both here and in
            // the warning message below.
            var ctx = request?.ProtectContext;
            if (ctx == null)
            {
                Logging.LogWarning(() => $"{nameof(OnRequestStart)}:  ProtectContext was null, cancelling.  Url: {request?.Uri}");
                return;
            }

            // A whitelisted request is marked on its ProtectContext, which makes ShouldIgnoreEvent
            // true for the rest of the request. That flag is what stops all later events from
            // reaching the listeners.
            if (ipWhitelist.IsWhitelisted(ctx))
            {
                Logging.LogDebug(() => $"IP {ctx.RemoteIp}/{ctx.XForwardedForIp} on whitelist.  Disabling Protect Analysis.");
                ctx.IsWhitelisted = true;
                return;
            }
            
            // The whitelist check comes first, so a whitelisted request never rethrows a pending
            // block. The block is thrown before the listeners run, so none of them see the start
            // of a request that is already being blocked.
            if (ctx.PendingBlockException != null)
            {
                Logging.LogVerbose(() => $"Detected pending block exception in PreRequestHandlerExecute: {request.ProtectContext.PendingBlockException}");
                throw request.ProtectContext.PendingBlockException;
            }
            
            listeners.OnRequestStart(request);
        }

        /// <summary>
        /// Forwards the ended request to the listeners.
        /// </summary>
        /// <param name="request">Contains all data about a specific request</param>
        /// <param name="response">Object containing the response data</param>
        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            listeners.OnRequestEnd(request, response);
        }

        /// <summary>
        /// Alerts all handlers that a new resolved file upload has been found.
        /// </summary>
        /// <param name="request"></param>
        /// <param name="fileName"></param>
        public void OnFileUploadResolved(RequestContext request, string fileName)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            listeners.OnFileUploadResolved(request, fileName);
        }

        /// <summary>
        /// Alerts all handlers that a HTTP parameter has been resolved
        /// </summary>
        /// <param name="request">Request of the parameter</param>
        /// <param name="parameterName">name of the resolved parameter</param>
        /// <param name="parameterValues">values of the resolved parameter</param>
        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            listeners.OnParameterResolved(request, parameterName, parameterValues);
        }

        /// <summary>
        /// alerts all handlers that a body parsing input has been resolved
        /// </summary>
        /// <param name="request"></param>
        /// <param name="inputList"></param>
        public void OnBodyInputReceived(RequestContext request, List<BodyParsingInput> inputList)
        {
            if (ShouldIgnoreEvent())
            {
                return;
            }

            // inputList must not be null. Each item is broadcast to all listeners before the next
            // item is handled.
            for (var i = 0; i < inputList.Count; i++)
            {
                listeners.OnBodyInputReceived(request, inputList[i]);
            }
        }

        #region Helper Methods

        /// <summary>
        /// Helper for any Protect Code. Is false only when:
        /// Telrario Protect is enabled in Configuration 
        /// RequestContext Is not null
        /// ProtectContext Is not null
        /// Request Is not whitelisted.
        /// Returns true otherwise
        /// </summary>
        /// <returns></returns>
        public bool ShouldIgnoreEvent()
        {
            if (!enabled)
            {
                return true;
            }

            // This reads the ambient current request rather than a passed-in request, so it is
            // only meaningful on the thread that is serving the request.
            var currentCtx = ProtectionContext.Current;
            var protectCtx = currentCtx?.ProtectContext;

            // A null current context and a null ProtectContext are treated the same way, and both
            // cause the event to be ignored.
            if (protectCtx == null)
            {
                return true;
            }

            if (protectCtx.IsWhitelisted)
            {
                return true;
            }

            return false;
        }

        public bool NeedsToAnalyzeFullResponses()
        {
            if (!enabled)
            {
                return false;
            }

            // When Protect is disabled, this always returns false, whatever the rules need.
            return rules.NeedsToAnalyzeFullResponses();
        }

        #endregion
    }
}
