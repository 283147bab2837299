/*
 * Clears taint for the listed sources of an instrumented call. For each pointer to the this object
 * or to a parameter, it removes that object's entry from the current thread's trace map, but only
 * when the tracking context reports the object as tracked. Pointers to the return value are not
 * handled and are logged as errors. Execute always returns null, so the command yields no new tag
 * ranges.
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
    /// Provides ClearTag Command for dataflow tracking.
    /// </summary>
    public class ClearTagCommand : ITagCommand
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ClearTagCommand");

        private readonly IThreadDataContainer _threadDataContainer;
        private readonly DataPointer[] _sources;

        /// <summary>
        /// Creates a <see cref="ClearTagCommand"/> object.
        /// </summary>
        /// <param name="threadDataContainer">The thread data container to use.</param>
        /// <param name="sources">The data sources whose traces should be cleared.</param>
        public ClearTagCommand(IThreadDataContainer threadDataContainer, DataPointer[] sources)
        {
            _threadDataContainer = threadDataContainer;
            _sources = sources;
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        public TagRanges Execute(ref DataflowContext context, TrackingContext tracking)
        {
            // Read once before the loop; each case below reaches the trace map through this thread
            // data's assess context, which may be null.
            var threadData = _threadDataContainer.ThreadData;
            for (int i = 0; i < _sources.Length; ++i)
            {
                DataPointer source = _sources[i];
                DataPointerType type = source.Type;
                switch (type)
                {
                    case DataPointerType.ThisObject:
                        {
                            // An untracked object has no trace entry to remove, so this source is
                            // skipped.
                            if (!tracking.IsThisTracked())
                                break;
                            var assessContext = threadData.AssessContext;
                            var traceMap = assessContext?.TraceMap;
                            // With no assess context or no trace map, the null-conditional chain
                            // skips the removal instead of throwing.
                            traceMap?.Remove(context.ThisObject);
                            break;
                        }

                    case DataPointerType.Parameter:
                        {
                            if (!tracking.IsParameterTracked(source.ParameterIndex))
                                break;
                            var assessContext = threadData.AssessContext;
                            var traceMap = assessContext?.TraceMap;
                            traceMap?.Remove(context.ParamArray[source.ParameterIndex]);
                            break;
                        }

                    // Clearing a return value is not supported; the rule id is logged so the rule
                    // that asked for it can be found.
                    case DataPointerType.Return:
                        Logger.Error("ClearTagCommand was called with a signature with Return target which is not supported - '" +
                                     context.RuleId + "'");
                        break;
                }
            }
            return null;
        }
    }
}
