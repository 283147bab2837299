/*
 * Finds the tags of the first traced source among a rule's data pointers, checking them in order
 * and returning the top event's ranges of the instance or of the given parameter.
 */
using DalteNo.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;
using LanlaTra.Model.Trace;
using LanlaTra.Assess.DataFlow.TagCommands;
using LanlaTra.Assess.DataFlow.Tracking;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public static class TagCommandUtil
    {
        public static TagRanges GetSourceTagRanges(DataPointer[] sources, TrackingContext tracking)
        {
            foreach (var source in sources)
            {
                switch (source.Type)
                {
                    case DataPointerType.This:
                        {
                            var trace = tracking.GetTraceForThis();
                            if (trace is null)
                            {
                                // This break only leaves the switch, so the loop goes on to the
                                // next source.
                                break;
                            }

                            return trace.TopEvent.TagRanges;
                        }
                    case DataPointerType.Parameter:
                        {
                            var trace = tracking.GetTraceForParameter(source.ParameterIndex);
                            if (trace is null)
                            {
                                break;
                            }

                            return trace.TopEvent.TagRanges;
                        }
                    // Pointer types other than This and Parameter are skipped.
                    default:
                        break;
                }
            }

            // No sources, or none with a trace, gives null.
            return null;
        }
    }
}
