/*
 * Records newly created source events in the current thread's assess context and caps how many are
 * created. AddSource stores a trace for the source object in the context's trace map and
 * increments the source event count. For complete sources it also files the origin name under its
 * source type, skipping names that differ only in case. ShouldCreateSourceEvent compares the
 * stored count with the configured maximum.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Source.Creation
{
    public class AssessContextInserter : IAssessContextInserter
    {
        private readonly IThreadDataContainer _threadDataContainer;
        /// <summary>
        /// Upper bound on source events per context; zero or a negative value disables the limit.
        /// </summary>
        private readonly int _maxSourceEventCount;

        public AssessContextInserter(IThreadDataContainer threadDataContainer, IConfiguration config)
        {
            _threadDataContainer = threadDataContainer;
            _maxSourceEventCount = config.GetIntValue("assess.max_context_source_events");
        }

        public void AddSource(object source, AssessEvent sourceEvent)
        {
            var assessContext = _threadDataContainer.ThreadData.AssessContext;
            if (assessContext != null)
            {
                // Keyed by the source object, so the source event builders' trace map lookup later
                // treats it as already tracked and builds no second event for it.
                assessContext.TraceMap.Add(source, new AssessTrace(sourceEvent));
                assessContext.IncrementSourceEventCount();
            }

            var sourceNameDict = _threadDataContainer.ThreadData.AssessContext?.InputSources;

            if (sourceNameDict != null && AssessEventUtil.IsCompleteSource(sourceEvent))
            {
                var nameList = sourceNameDict.GetOrAdd(
                    sourceEvent.InputOriginSourceType,
                    type => new List<string>());

                if (nameList != null)
                {
                    // Must lock nameList so nothing sneaky happens between Contains and Add.
                    lock (nameList)
                    {
                        // Names compare ignoring case, so "Id" arriving after "ID" is not added
                        // again.
                        if (!DoesNameListContainSourceName(nameList, sourceEvent.InputOriginSourceName))
                        {
                            nameList.Add(sourceEvent.InputOriginSourceName);
                        }
                    }
                }
            }
        }

        private bool DoesNameListContainSourceName(List<string> names, string sourceEventInputOriginSourceName)
        {
            for (var i = 0; i < names.Count; i++)
            {
                if (string.Equals(sourceEventInputOriginSourceName, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool ShouldCreateSourceEvent()
        {
            if (_maxSourceEventCount <= 0)
            {
                return true;
            }

            // This is null when there is no assess context, and a null compared with < gives
            // false, so no event is allowed. With a maximum of 5, a count of 4 allows one more
            // event and a count of 5 does not.
            int? sourceEventCount = _threadDataContainer.ThreadData.AssessContext?.SourceEventCount;
            return sourceEventCount < _maxSourceEventCount;
        }
    }
}
