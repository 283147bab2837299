/*
 * Records new source events in the current thread's assess context and decides whether more may be
 * created. AddSource maps the source object to a new trace and bumps the context's source event
 * count. It then files the event's origin name under its origin type, skipping names already
 * listed regardless of case. ShouldCreateSourceEvent compares that same count with a configured
 * cap. When the thread has no context, AddSource does nothing.
 */
using System;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Source.Creation
{
    public class AssessContextInserter : IAssessContextInserter
    {
        private readonly int _maxSourceEventCount;
        private readonly IThreadDataContainer _threadDataContainer;

        public AssessContextInserter(IThreadDataContainer threadDataContainer, IConfiguration config)
        {
            _threadDataContainer = threadDataContainer;
            // A cap of zero or less turns the limit off in ShouldCreateSourceEvent.
            _maxSourceEventCount = config.GetIntValue("assess.max_context_source_events");
        }

        public void AddSource(object source, AssessEvent sourceEvent)
        {
            IAssessContext assessContext = _threadDataContainer.ThreadData.AssessContext;
            assessContext?.TraceMap.Add(source, new AssessTrace(sourceEvent));
            assessContext?.IncrementSourceEventCount();

            var inputSources = _threadDataContainer.ThreadData.AssessContext?.InputSources;
            // Complete sources are still traced and counted, but their origin names are not filed.
            if (inputSources == null ||
                AssessEventUtil.IsCompleteSource(sourceEvent))
                return;

            List<string> names = inputSources.GetOrAdd(
                sourceEvent.InputOriginSourceType, type => new List<string>());
            if (names == null)
                return;

            // The list is locked so the duplicate check and the append run as one step for every
            // caller that also locks it.
            lock (names)
            {
                if (!DoesNameListContainSourceName(names, sourceEvent.InputOriginSourceName))
                    names.Add(sourceEvent.InputOriginSourceName);
            }
        }

        private bool DoesNameListContainSourceName(List<string> names, string sourceEventInputOriginSourceName)
        {
            for (var i = 0; i < names.Count; i++)
            {
                if (string.Equals(sourceEventInputOriginSourceName, names[i], StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        public bool ShouldCreateSourceEvent()
        {
            if (_maxSourceEventCount <= 0)
                return true;

            var currentCount = _threadDataContainer.ThreadData.AssessContext?.SourceEventCount;
            var maxSourceEvent = _maxSourceEventCount;
            // With no assess context the count is null and the lifted comparison yields false, so
            // a positive cap blocks creation; with a cap of 10, a count of 9 allows one more and
            // 10 refuses.
            return currentCount < maxSourceEvent;
        }
    }
}
