/*
 * Shared base for actions that treat an instrumented method call as a possible security control. A
 * subclass's Execute guesses which string arguments are sources with GetSourcesForMethod and picks
 * the first tracked one with GetIndexOfTrackedParameter. After it has changed the traces, it
 * records the call against the current request's activity with ReportPotentialControl. The request
 * context given to the constructor is the only state held.
 */
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Propagation.Lookups;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;
using NLog;
using DalteNo.Logs;

namespace LanlaTra.Assess.DataFlow.Control
{
    public abstract class BasePotentialControl
    {
        private readonly IRequestContext _requestContext;

        /// <summary>
        /// Cached one-pointer array returned for single-parameter string methods, so that common
        /// case allocates nothing; it is shared by every call and every subclass.
        /// </summary>
        private static readonly DataPointer[] _sourceP0 = new[] { new DataPointer("source", DataPointerType.PARAMETER, 0) };

        protected BasePotentialControl(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        public abstract void Execute(string methodSig, ref DataFlowContext context);

        protected DataPointer[] GetSourcesForMethod(ref DataFlowContext context)
        {
            // With exactly one parameter, a non-string argument yields null rather than an empty
            // array, so callers check for both.
            if (context.ParamArray.Length == 1)
            {
                return context.ParamArray[0] is string ? _sourceP0 : null;
            }

            // Otherwise every string-valued argument becomes a guessed source: arguments (5, "a",
            // null, "b") give pointers to parameters 1 and 3, because a null argument is not a
            // string.
            var guessedSources = new List<DataPointer>();
            for (var index = 0; index < context.ParamArray.Length; index++)
            {
                if (context.ParamArray[index] is string)
                {
                    guessedSources.Add(new DataPointer("source", DataPointerType.PARAMETER, index));
                }
            }

            return guessedSources.ToArray();
        }

        /// <summary>
        /// Returns the parameter index, not the array position, of the first source the tracking
        /// context reports as tracked, or -1 if none is.
        /// </summary>
        protected int GetIndexOfTrackedParameter(TrackingContext tracking, DataPointer[] sources)
        {
            for (var index = 0; index < sources.Length; index++)
            {
                var sourceParameterIndex = sources[index].ParameterIndex;
                if (tracking.IsParameterTracked(sourceParameterIndex))
                {
                    return sourceParameterIndex;
                }
            }

            return -1;
        }

        protected string GetEventSource(int parameterIndex)
        {
            switch (parameterIndex)
            {
                case 0: return "P0";
                case 1: return "P1";
                case 2: return "P2";
                default: return $"P{parameterIndex}";
            }
        }

        protected void ReportPotentialControl(string methodSig, PotentialSecurityControlType controlType, int sourceParameterIndex)
        {
            // Nothing is reported when there is no current request or no activity on it.
            var activity = _requestContext.Current?.Activity;
            if (activity != null)
            {
                var control = new PossibleSecurityControlDTM
                {
                    Signature = methodSig,
                    ControlType = controlType,
                    ParameterIndex = sourceParameterIndex
                };
                activity.AddPotentialSecurityControl(control);
            }
        }
    }
}
