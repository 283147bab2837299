/*
 * Records source events in the assess context and limits how many get created. AddSource stores a
 * trace keyed by the source value, bumps the context's source event count and, for complete
 * sources, adds the origin name to a per-source-type list without case-insensitive duplicates.
 * ShouldCreateSourceEvent compares that same count against a configured cap, so callers check it
 * before building and inserting events.
 */
using System;
using System.Collections.Generic;
using DalteNo;
using DalteNo.Configurations;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.Library;
using LanlaTra.Sensors.Utilities;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    /// <summary>
    /// Class that adds source events to the context
    /// </summary>
    public class AssessContextInserter : IAssessContextInserter
    {
        private readonly IAssessContext _assessContext;
        private readonly int _maxSourceEventCount;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="assessContext">the assess context</param>
        /// <param name="config">the telrario config</param>
        public AssessContextInserter(IAssessContext assessContext, IConfiguration config)
        {
            _assessContext = assessContext;
            // A value of zero or less turns the cap off in ShouldCreateSourceEvent.
            _maxSourceEventCount = ConfigurationExtensions.GetIntValue(config, "assess.max_context_source_events");
        }

        /// <summary>
        /// Adds a trace for the source to the context
        /// </summary>
        /// <param name="source">the sources data value</param>
        /// <param name="sourceEvent">the assess event from target</param>
        public void AddSource(object source, AssessEvent sourceEvent)
        {
            _assessContext.TraceMap.Add(source, new AssessTrace(sourceEvent));
            // Every added source raises the count that ShouldCreateSourceEvent compares with the
            // cap.
            _assessContext.IncrementSourceEventCount();

            // Only populate InputSources with complete sources.
            if (_assessContext.InputSources != null && AssessEventUtil.IsCompleteSource(sourceEvent))
            {
                var inputSourcesNames = _assessContext.InputSources.GetOrAdd(sourceEvent.InputOriginSourceType, type => new List<string>());
                // The list for a type is shared by all callers for that type and List<string> is
                // not safe for concurrent writes, so the check and add share one lock to keep a
                // name from being added twice.
                lock (inputSourcesNames)
                {
                    if (!DoesNameListContainSourceName(inputSourcesNames, sourceEvent.InputOriginSourceName))
                    {
                        inputSourcesNames.Add(sourceEvent.InputOriginSourceName);
                    }
                }
            }
        }

        private bool DoesNameListContainSourceName(List<string> names, string sourceEventInputOriginSourceName)
        {
            for (var i = 0; i < names.Count; i++)
            {
                // Case is ignored, so "Session" and "session" count as one name.
                if (string.Equals(sourceEventInputOriginSourceName, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }


        public bool ShouldCreateSourceEvent()
        {
            // With a cap of 5, counts 0 to 4 allow a new event and a count of 5 refuses it.
            if (_maxSourceEventCount <= 0)
            {
                return true;
            }

            return _assessContext.GetSourceEventCount() < _maxSourceEventCount;
        }
    }
}
