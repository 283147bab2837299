/*
 * Fans out each configuration and request-lifecycle call to a fixed list of four listeners, giving
 * every listener the same call with the same arguments in the order the list was built. The
 * constructor builds the listeners and shares the injected configuration, request context, sample
 * recorder and protect logs among them. ProtectManager is the caller: its Initialize runs
 * ConfigureSearchers and then Configure, and it passes request events here only when Protect
 * applies to the current request. No call is wrapped in a try/catch, so an exception from one
 * listener stops that broadcast before the listeners after it.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Sensors;
using LanlaTra.Sensors.BodyParsing;
using LanlaTra.Sensors.Loggers.Protect;
using System.Collections.Generic;
using LanlaTra.Sensors.Model;
using LanlaTra.Utilities;

namespace LanlaTra.Protect
{
    /// <summary>
    /// Layer between the <see cref="ProtectManager"/> and all the listeners.  
    /// This class controls how events from the server are broadcast to the listeners
    /// </summary>
    public class ProtectListenerCollection : IListenRequestLifecycle
    {
        // Handlers for protect-specific rules
        private readonly List<IListenRequestLifecycle> listeners;


        /// <summary>
        /// Only the attack listener receives the rule collection, exclusion manager, analysis
        /// cache, HTTP utility and stack trace provider; the other three get smaller subsets of the
        /// dependencies.
        /// </summary>
        public ProtectListenerCollection(
            IConfiguration config,
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IProtectLogsManager protectLogs,
            ProtectRuleCollection rules,
            IExclusionManager exclusionManager,
            IAnalysisCache analysisCache,
            IHttpUtility httpUtility,
            IStackTraceProvider stackTraceProvider)
        {
            // The order of this initializer is the order every broadcast below uses, so the attack
            // listener always sees an event first and the virtual patch listener last.
            listeners = new List<IListenRequestLifecycle>
            {
                new AttackListener(
                    config, 
                    rules, 
                    requestContext,
                    sampleRecorder,
                    protectLogs,
                    exclusionManager,
                    analysisCache,
                    httpUtility,
                    stackTraceProvider),

                new BotBlockingListener(
                    config, 
                    requestContext, 
                    sampleRecorder, 
                    protectLogs),
                    
                new IPBlacklistListener(
                    sampleRecorder,
                    protectLogs),

                new VirtualPatchListener(
                    requestContext, 
                    sampleRecorder, 
                    protectLogs)
            };
        }

        /// <summary>
        /// Delegate the searcher configuration to listeners
        /// </summary>
        /// <param name="searcherSettings"></param>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].ConfigureSearchers(searcherSettings);
            }
        }

        /// <summary>
        /// appSettings can be null here, because ProtectManager.Configure passes
        /// appSettings?.Protect, so each listener's Configure must accept a null value.
        /// </summary>
        public void Configure(ProtectSettings protectSettings, AppProtectSettings appSettings)
        {

            for (var i = 0; i < listeners.Count; i++)
            {
                listeners[i].Configure(protectSettings, appSettings);
            }
        }

        public void OnRequestStart(RequestContext request)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnRequestStart(request);
            }
        }

        public void OnRequestEnd(RequestContext request, ResponseDefinition response)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnRequestEnd(request, response);
            }
        }

        public void OnParameterResolved(RequestContext request, string parameterName, IList<string> parameterValues)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnParameterResolved(request, parameterName, parameterValues);
            }
        }

        /// <summary>
        /// Takes a single input; ProtectManager.OnBodyInputReceived calls this once for each
        /// element of its input list, so listeners see the inputs one at a time and in list order.
        /// </summary>
        public void OnBodyInputReceived(RequestContext request, BodyParsingInput input)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnBodyInputReceived(request, input);
            }
        }

        public void OnFileUploadResolved(RequestContext context, string fileName)
        {
            for (var i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnFileUploadResolved(context, fileName);
            }
        }
    }
}
