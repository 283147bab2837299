/*
 * Erases taint tracking for selected source objects. For each configured pointer to the instance
 * or to a parameter, it acts only when the tracking context reports that object as tracked, and
 * then removes the object from the trace map of the current thread's assess context. Pointers to
 * the return value are logged as errors and ignored, and any other pointer type is skipped.
 * Execute always returns null, so the command yields no tag ranges of its own.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Actions;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Dataflow.Tracking;
using NLog;

namespace LanlaTra.Product.Assess.Dataflow.TagCommands
{
    /// <summary>
    /// Removes the traces of the source objects.
    /// </summary>
    public class ClearTagCommand : ITagCommand
    {
        // Logging
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(ClearTagCommand));

        // Data Members
        private readonly IThreadDataContainer _threadDataContainer;

        // Data Members
        private readonly DataPointer[]        _sources;

        /// <summary>
        /// Create a new Clear command.
        /// </summary>
        public ClearTagCommand(IThreadDataContainer threadDataContainer, DataPointer[] sources)
        {
            // Thread data is read from the container on each Execute call, not captured here.
            _threadDataContainer = threadDataContainer;
            _sources             = sources;
        }

        /// <inheritdoc />
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Read once per call and shared by every pointer in the loop; when its AssessContext
            // or trace map is null, nothing is removed.
            IThreadData threadData = _threadDataContainer.ThreadData;
            for (var ptrIndex = 0; ptrIndex < _sources.Length; ptrIndex++)
            {
                DataPointer ptr = _sources[ptrIndex];
                switch (ptr.Type)
                {
                    case DataPointerType.ThisObject:
                        // An untracked instance has no trace to clear, so the loop moves on to the
                        // next pointer.
                        if (!tracking.IsThisTracked())
                        {
                            continue;
                        }
                        ITraceMap thisTraceMap = threadData.AssessContext?.TraceMap;
                        if (thisTraceMap != null)
                        {
                            thisTraceMap.Remove(context.ThisObject);
                        }
                        break;
                    case DataPointerType.Parameter:
                        // The pointer's ParameterIndex selects both the tracking check and the
                        // argument in ParamArray that is removed from the map.
                        if (!tracking.IsParameterTracked(ptr.ParameterIndex))
                        {
                            continue;
                        }
                        ITraceMap paramTraceMap = threadData.AssessContext?.TraceMap;
                        if (paramTraceMap != null)
                        {
                            paramTraceMap.Remove(context.ParamArray[ptr.ParameterIndex]);
                        }
                        break;
                    case DataPointerType.Return:
                        // Clearing the return value is not handled here; the rule id is logged and
                        // processing continues with the next pointer.
                        Logger.Error(
                                     $"ClearTagCommand was called with a signature with Return target which is not supported - '{context.RuleId}'");
                        break;
                    default:
                        continue;
                }
            }
            return null;
        }
    }
}
