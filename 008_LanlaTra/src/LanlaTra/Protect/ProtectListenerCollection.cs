/*
 * Fans each request-lifecycle event out to a fixed list of protect listeners, so callers can treat
 * the group as a single IListenRequestLifecycle. The configured constructor builds attack,
 * bot-blocking, IP-blacklist and virtual-patch listeners and passes each one the shared services
 * it needs. Every forwarding method then walks that list front to back with the same arguments. No
 * exceptions are caught here, so a listener that throws keeps the event from reaching the
 * listeners after it.
 */
using DalteNo.Configurations;
using DalteNo.SensorsMessages;
using DalteNo.TeamServerMessages.Protect;
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Protect.RequestLifecycleListeners;
using LanlaTra.Protect.StructuredDataParsing;
using LanlaTra.Sensors.Loggers.Protect;
using LanlaTra.Utilities;
using System.Collections.Generic;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.Probes;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;

namespace LanlaTra.Protect
{
    public class ProtectListenerCollection : IListenRequestLifecycle
    {
        /// <summary>
        /// The list is set at construction and no method adds or removes listeners, so iteration
        /// order is always the order built in the constructor.
        /// </summary>
        private readonly List<IListenRequestLifecycle> listeners;
        public ProtectListenerCollection()
        {
            // With no listeners, every forwarding call returns without doing anything.
            listeners = new List<IListenRequestLifecycle>();
        }
        public ProtectListenerCollection(IConfiguration config, IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder, IProtectLogsManager protectLogs, ProtectRuleCollection rules,
            IExclusionManager exclusionManager, IAnalysisCache analysisCache, IHttpUtility httpUtility, IStackTraceProvider stackTraceProvider, IProbeAnalysisQueue probeAnalysisQueue)
        {

            // A throw from one listener skips the rest, so AttackListener gets each event first
            // and VirtualPatchListener gets it last.
            listeners = new List<IListenRequestLifecycle>
            {
                // Order is important

                new AttackListener(config, rules, requestContext, sampleRecorder, protectLogs,
                    exclusionManager, analysisCache, httpUtility, stackTraceProvider, probeAnalysisQueue),

                new BotBlockingListener(config, requestContext, sampleRecorder, protectLogs),
                new IPBlacklistListener(sampleRecorder, protectLogs),
                new VirtualPatchListener(requestContext, sampleRecorder, protectLogs)
            };
        }

        /// <summary>
        /// Searcher settings, like the Configure settings below, reach the listeners in the same
        /// order as request events.
        /// </summary>
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].ConfigureSearchers(searcherSettings);
            }
        }

        public void Configure(ProtectSettings protectSettings, DalteNo.TeamServerMessages.AppProtectSettings appSettings)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].Configure(protectSettings, appSettings);
            }
        }

        public void OnRequestStart(RequestData request)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnRequestStart(request);
            }
        }

        public void OnRequestEnd(RequestData request, ResponseDefinition response)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnRequestEnd(request, response);
            }
        }

        /// <summary>
        /// Unlike the other events, the parameter and body events are virtual, so a subclass can
        /// change how they are dispatched.
        /// </summary>
        public virtual void OnParameterResolved(RequestData request, string parameterName, IList<string> parameterValues)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnParameterResolved(request, parameterName, parameterValues);
            }
        }

        public virtual void OnBodyInputReceived(RequestData request, StructuredDataInputPart input)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnBodyInputReceived(request, input);
            }
        }

        public void OnFileUploadResolved(RequestData data, string fileName)
        {
            for (int i = 0; i < listeners.Count; i++)
            {
                listeners[i].OnFileUploadResolved(data, fileName);
            }
        }
    }
}
