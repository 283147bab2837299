/*
 * Passes the sources' tag ranges through unchanged, adding them to a new TagRanges object instead
 * of returning the one the sources produced.
 */
using DalteNo.Policy.Dataflow;
using DalteNo.Utilities;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands
{
    public class KeepTagCommand : ITagCommand
    {
        private readonly DataPointer[] sources;

        public KeepTagCommand(DataPointer[] sources)
        {
            this.sources = sources;
        }

        public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
        {
            var sourceTagRanges = TagCommandUtil.GetSourceTagRanges(sources, tracking);
            // No source ranges means no result.
            if (sourceTagRanges == null)
                return null;

            var tr = new TagRanges();
            tr.AddTagRanges(sourceTagRanges);
            return tr;
        }
    }
}
