using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using DalteNo.TeamServerMessages;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Sensors.Model;

namespace LanlaTra.Assess.DataFlow.Control
{
    /// <summary>
    ///     Potential control is designed so that you can send a single DTM with multiple SourceTypes.
    ///     This means a theoretical comparison sees for example "Html Encode" is a potential control
    ///     for XSS sources.
    /// </summary>
    public abstract class BasePotentialControl
    {
        /// <summary>
        /// Held so each report goes to whatever request is current when the control runs, not when
        /// this object was built.
        /// </summary>
        private readonly IRequestContext _requestContext;

        protected BasePotentialControl(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        public abstract void Execute(string methodSig, ref DataflowContext context);

        /// <summary>
        /// Shared array for the common single-string-parameter case, avoiding an allocation per
        /// call.
        /// </summary>
        private static readonly DataPointer[] s_defaultSources = {new DataPointer("source", DataPointerType.Parameter, 0)};

        // Return the string parameters of the method as sources. A single parameter
        // that is not a string gives no sources.
        protected DataPointer[] GetSourcesForMethod(ref DataflowContext context)
        {
            // With zero parameters the default branch returns an empty array, whereas one
            // non-string parameter returns null; callers must handle both.
            switch (context.ParamArray.Length)
            {
                case 1:
                    return context.ParamArray[0] is string ? s_defaultSources : null;
                default:
                {
                    var sources = new List<DataPointer>();
                    int i = 0;
                    while (i < context.ParamArray.Length)
                    {
                        if (context.ParamArray[i] is string)
                        {
                            // Keeps the original parameter index, so for (int, string, string) the
                            // sources are indexes 1 and 2.
                            sources.Add(new DataPointer("source", DataPointerType.Parameter, i));
                        }

                        i++;
                    }

                    return sources.ToArray();
                }
            }
        }

        // When we have more than 1 tracked parameter, we need to know which one matched the sources.
        protected int GetIndexOfTrackedParameter(TrackingContext tracking, DataPointer[] sources)
        {
            var i = 0;
            while (i < sources.Length)
            {
                var parameterIndex = sources[i].ParameterIndex;
                if (tracking.IsParameterTracked(parameterIndex))
                {
                    return parameterIndex;
                }

                i++;
            }

            return -1;
        }

        // Name of the event source for the given parameter.
        protected string GetEventSource(int parameterIndex)
        {
            // Names are "P" plus the index, for example 3 gives "P3".
            switch (parameterIndex)
            {
                case 0:
                    return "P0";
                case 1:
                    return "P1";
                case 2:
                    return "P2";
                default:
                    return "P" + parameterIndex;
            }
        }

        protected void ReportPotentialControl(string methodSig, PotentialSecurityControlType controlType,
            int sourceParameterIndex)
        {
            // With no current request or no activity the control is silently not reported.
            var context = _requestContext.Current;
            var activity = context?.Activity;
            if (activity == null) return;

            var dtm = new PossibleSecurityControlDTM
            {
                Signature = methodSig,
                ControlType = controlType,
                ParameterIndex = sourceParameterIndex
            };
            activity.AddPotentialSecurityControl(dtm);
        }
    }
}
