/*
 * Carries the state a trigger evaluator builds up: whether the this object is tracked, a bit set
 * of tracked parameter positions, the traces found on tracked inputs and, for propagators, new
 * traces paired with their targets. It is a mutable struct, so its methods change only the copy
 * they run on. Callers pass it by ref, as ComposableTriggerAction.Execute does, to keep those
 * changes. Its lists stay null until their first add.
 */
namespace LanlaTra.DataFlow
{
    using Telrario.BuildConstants;
    using DalteNo.Utilities;
    using LanlaTra.Model.Trace;
    using System.Collections.Generic;

    /// <summary>
    /// Context needed for evaluating the trigger rule
    /// </summary>
    public struct TrackingContext
    {
        /// <summary>
        /// Indicates whether the this on trigger is tracked OR the target is tracked for propagators
        /// </summary>
        public bool ThisObjectTracked;

        /// <summary>
        /// Any tracked params as chosen by the rule, needed due to risk of false positives
        /// </summary>
        public TrackedParam ParamTracking;

        /// <summary>
        /// The current list of traces, if any
        /// </summary>
        public List<AssessTrace> PreviousTraces;

        /// <summary>
        /// The new trace created by the trigger (if any) 
        /// </summary>
        public AssessTrace NewTrace;

        /// <summary>
        /// The multiple new traces created by multiple trace propagation (if any)
        /// </summary>
        public List<AssessTrace> NewTraces;

        /// <summary>
        /// The multiple target objects created by multiple trace propagation (if any)
        /// </summary>
        public List<object> Targets;

        /// <summary>
        /// Creates PreviousTraces on first use, so a null list means no trace was added, and
        /// readers must allow for that.
        /// </summary>
        public void AddTrace(AssessTrace trace)
        {
            if (PreviousTraces == null)
            {
                PreviousTraces = new List<AssessTrace>();
            }

            PreviousTraces.Add(trace);
        }

        /// <summary>
        /// Maps positions 0 to 15 onto the TrackedParam flags; any other index, including a
        /// negative one, is ignored without error. For example, calling with 2 and then 5 leaves P2
        /// and P5 set, and flags set earlier are never cleared.
        /// </summary>
        public void AddTrackedParameter(int i)
        {
            switch (i)
            {
                case 0:
                    ParamTracking |= TrackedParam.P0;
                    break;
                case 1:
                    ParamTracking |= TrackedParam.P1;
                    break;
                case 2:
                    ParamTracking |= TrackedParam.P2;
                    break;
                case 3:
                    ParamTracking |= TrackedParam.P3;
                    break;
                case 4:
                    ParamTracking |= TrackedParam.P4;
                    break;
                case 5:
                    ParamTracking |= TrackedParam.P5;
                    break;
                case 6:
                    ParamTracking |= TrackedParam.P6;
                    break;
                case 7:
                    ParamTracking |= TrackedParam.P7;
                    break;
                case 8:
                    ParamTracking |= TrackedParam.P8;
                    break;
                case 9:
                    ParamTracking |= TrackedParam.P9;
                    break;
                case 10:
                    ParamTracking |= TrackedParam.P10;
                    break;
                case 11:
                    ParamTracking |= TrackedParam.P11;
                    break;
                case 12:
                    ParamTracking |= TrackedParam.P12;
                    break;
                case 13:
                    ParamTracking |= TrackedParam.P13;
                    break;
                case 14:
                    ParamTracking |= TrackedParam.P14;
                    break;
                case 15:
                    ParamTracking |= TrackedParam.P15;
                    break;
            }
        }

        /// <summary>
        /// Updates the tracking for the method arguments if necessary
        /// </summary>
        /// <param name="args"></param>
        public void UpdateTrackedForArgs(Model.EventCapture.SensorClrObject[] args)
        {
            // Sets Tracked to true only for non-null arguments whose position is flagged. It never
            // clears an existing Tracked value, and arguments past index 15 are left as they are.
            for (int i = 0; i < args.Length; i++)
            {
                Model.EventCapture.SensorClrObject arg = args[i];
                if (arg != null && IsParameterTracked(i))
                {
                    arg.Tracked = true;
                }
            }
        }

        /// <summary>
        /// Tests one flag per position, and indexes outside 0 to 15 return false. With P2 and P5
        /// set, IsParameterTracked(5) is true and IsParameterTracked(3) is false.
        /// </summary>
        public bool IsParameterTracked(int i)
        {
            switch (i)
            {
                case 0:
                    return (ParamTracking & TrackedParam.P0) == TrackedParam.P0;
                case 1:
                    return (ParamTracking & TrackedParam.P1) == TrackedParam.P1;
                case 2:
                    return (ParamTracking & TrackedParam.P2) == TrackedParam.P2;
                case 3:
                    return (ParamTracking & TrackedParam.P3) == TrackedParam.P3;
                case 4:
                    return (ParamTracking & TrackedParam.P4) == TrackedParam.P4;
                case 5:
                    return (ParamTracking & TrackedParam.P5) == TrackedParam.P5;
                case 6:
                    return (ParamTracking & TrackedParam.P6) == TrackedParam.P6;
                case 7:
                    return (ParamTracking & TrackedParam.P7) == TrackedParam.P7;
                case 8:
                    return (ParamTracking & TrackedParam.P8) == TrackedParam.P8;
                case 9:
                    return (ParamTracking & TrackedParam.P9) == TrackedParam.P9;
                case 10:
                    return (ParamTracking & TrackedParam.P10) == TrackedParam.P10;
                case 11:
                    return (ParamTracking & TrackedParam.P11) == TrackedParam.P11;
                case 12:
                    return (ParamTracking & TrackedParam.P12) == TrackedParam.P12;
                case 13:
                    return (ParamTracking & TrackedParam.P13) == TrackedParam.P13;
                case 14:
                    return (ParamTracking & TrackedParam.P14) == TrackedParam.P14;
                case 15:
                    return (ParamTracking & TrackedParam.P15) == TrackedParam.P15;
                default:
                    return false;
            }
        }

        /// <summary>
        /// NewTraces and Targets grow together, so the trace at a given index belongs to the target
        /// at the same index. Adding to either list anywhere else would break that pairing.
        /// </summary>
        public void AddTraceForMultipleTargetPropagator(object target, AssessTrace trace)
        {
            if (NewTraces == null)
            {
                NewTraces = new List<AssessTrace>();
            }
            if (Targets == null)
            {
                Targets = new List<object>();
            }

            NewTraces.Add(trace);
            Targets.Add(target);
        }
    }
}
