using System;
using System.Collections.Generic;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Model;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    /// <summary>
    /// Responsible for inserting a sensor event as a source into an IAssessContext.
    /// </summary>
    public class AssessContextInserter
    {
        private readonly IAssessContext _assessContext;

        public AssessContextInserter(IAssessContext assessContext)
        {
            _assessContext = assessContext;
        }

        /// <summary>
        /// Adds the Sensor event (as source) to the app context.
        /// </summary>
        /// <param name="source">The source object (ie: string, char[]) specified by the Rule</param>
        /// <param name="sourceEvent">The sensor event to add as a source to the app context.</param>
        public void AddSource(object source, AssessEvent sourceEvent)
        {
            // add trace to trace map
            _assessContext.TraceMap.Add(source, new AssessTrace(sourceEvent));

            // track complete and untracked sources
            if (_assessContext.InputSources != null
                && AssessEventUtil.IsCompleteSource(sourceEvent))
            {
                // add to input source list if not already present
                var nameList = _assessContext.InputSources.GetOrAdd(sourceEvent.InputOriginSourceType, type => new List<string>());
                // The name list is shared across threads through the concurrent GetOrAdd, so the
                // check and the add must happen under one lock.
                lock(nameList)
                {
                    if (!DoesNameListContainSourceName(nameList, sourceEvent.InputOriginSourceName))
                    {
                        nameList.Add(sourceEvent.InputOriginSourceName);
                    }
                }
            }
        }

        /// <summary>
        /// Names are compared case-insensitively, so "Id" and "id" count as one entry.
        /// </summary>
        private bool DoesNameListContainSourceName(List<string> names, string sourceEventInputOriginSourceName)
        {
            for (int i = 0; i < names.Count; i++)
            {
                if (string.Equals(sourceEventInputOriginSourceName, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
