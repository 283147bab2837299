/*
 * Carries the taint-tracking state of one intercepted call: whether the this-object is tracked,
 * which parameters are tracked, traces already found on the inputs, and new traces to attach.
 * Parameter tracking is a bit set that AddTrackedParameter fills and IsParameterTracked reads for
 * indexes 0 to 15, and UpdateTrackedForArgs turns it into Tracked flags on captured arguments.
 * Because this is a struct, it must be changed through a variable or ref, since a method call on a
 * copy alters only that copy. The trace lists start null and are created on first add.
 */
using System.Collections.Generic;
using LanlaTra.Model.EventCapture;
using LanlaTra.Model.Trace;

namespace LanlaTra.Sensors.DataFlow
{
    public struct TrackingContext
    {
        public bool ThisObjectTracked;

        /// <summary>
        /// One flag per parameter index, P0 through P15, combined with bitwise OR.
        /// </summary>
        public TrackedParam ParamTracking;

        /// <summary>
        /// If there were prior traces propagated to from the source point, these are contained in PreviousTraces.
        /// </summary>
        public List<AssessTrace> PreviousTraces;

        /// <summary>
        /// If the PropagationRule triggered the creation of a new trace, this will be populated.
        /// </summary>
        public AssessTrace NewTrace;


        /// <summary>
        /// Multiple traces can be directed to multiple targets.
        /// For example, the parameters can be tainted for the method call.
        /// NewTrace would be the trace that would be added to the parameters.
        /// </summary>
        public List<AssessTrace> NewTraces;

        /// <summary>
        /// Used when NewTraces is populated with multiple traces. These are the targets the traces are to be added to.
        /// </summary>
        public List<object> Targets;

        /// <summary>
        /// Creates the list on first use, so readers must allow PreviousTraces to be null when
        /// nothing has been added.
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
        /// Indexes outside 0 to 15 are ignored, and setting a bit twice changes nothing; for
        /// example, calls with 1 and then 3 leave P1 and P3 set.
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
        /// Sets Tracked on each non-null argument whose index bit is set and never clears a flag;
        /// with P1 and P3 set and four arguments, only args[1] and args[3] are marked, and
        /// arguments past index 15 are never marked.
        /// </summary>
        public void UpdateTrackedForArgs(SensorClrObject[] args)
        {
            for (var i = 0; i < args.Length; i++)
            {
                var arg = args[i];
                if (arg != null && IsParameterTracked(i))
                {
                    arg.Tracked = true;
                }
            }
        }

        /// <summary>
        /// Tests a single bit; any index outside 0 to 15, negative ones included, returns false.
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
        /// Keeps NewTraces and Targets as parallel lists, so the trace and target added in one call
        /// share the same index.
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
