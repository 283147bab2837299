/*
 * Records a source event as tainted input. The event is added to the shared TraceMap under the
 * source object before any check runs. If the context keeps InputSources and the event counts as a
 * complete source, the event's origin name is also added to the list for its origin type. Names in
 * each list are kept unique, ignoring case.
 */
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    public class AssessContextInserter
    {
        private readonly IAssessContext assessContext;

        public AssessContextInserter(IAssessContext assessContext)
        {
            this.assessContext = assessContext;
        }

        /// <summary>
        /// Inserts source traces into the rule engine and inserts new sources found into the assessContext.InputSources
        /// </summary>
        public void AddSource(object source, AssessEvent sourceEvent)
        {
            assessContext.TraceMap.Add(source, new AssessTrace(sourceEvent));

            ConcurrentDictionary<InputOriginSourceType, System.Collections.Generic.List<string>> list = assessContext.InputSources;

            if (list == null)
                return;

            if (!AssessEventUtil.IsCompleteSource(sourceEvent))
                return;

            // ConcurrentDictionary only protects the dictionary itself, not the List<string> it
            // hands out, so the check and the add below are done under a Monitor lock on that
            // list. Threads adding names of the same origin type then cannot add the same name
            // twice.
            List<string> sources = assessContext.InputSources.GetOrAdd(sourceEvent.InputOriginSourceType, (InputOriginSourceType _) => new List<string>());
            bool lockTaken = false;

            try
            {
                System.Threading.Monitor.Enter(sources, ref lockTaken);
                if (!Contains(sources, sourceEvent.InputOriginSourceName))
                    sources.Add(sourceEvent.InputOriginSourceName);
            }
            finally
            {
                // lockTaken is set only if Enter actually took the lock, so Exit is never called
                // for a lock that was not acquired.
                if (lockTaken)
                    System.Threading.Monitor.Exit(sources);
            }
        }

        /// <summary>
        /// Linear scan comparing with OrdinalIgnoreCase, so "Id" and "ID" count as the same source
        /// name.
        /// </summary>
        private bool Contains(List<string> list, string key)
        {
            for (int i = 0; i < list.Count; i++)
                if (string.Equals(key, list[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }
}
