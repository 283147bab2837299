/*
 * Builds tag ranges for a target written from a source, marking the target from a start index
 * through its last element. Execute reads the tags of parameter 0 and picks the target object from
 * parameter 3 with a selector built once in the constructor. It then reads the start from
 * parameter 4, and ExpandTags copies each source tag onto that span. Null is returned when the
 * source has no tags, or when the target is null or of another type.
 */
using LanlaTra.Actions;
using LanlaTra.Assess.DataFlow.Propagation;
using LanlaTra.Assess.DataFlow.Tracking;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;
using LanlaTra.Sensors.DataFlow;

namespace LanlaTra.Assess.DataFlow.TagCommands;

public class ExpandPastIndexTagCommand : ITagCommand
{
    private readonly SelectTargetDelegate _selectTarget;
    private readonly DataPointer[] _sources = new[]
    {
        new DataPointer("source", DataPointerType.Parameter, 0),
    };
    private readonly DataPointer _target = new("target", DataPointerType.Parameter, 3);
    private readonly int _indexParameter = 4;

    public ExpandPastIndexTagCommand()
    {
        _selectTarget = RuleActionMapUtil.BuildSelectTargetFunction(_target);
    }

    public TagRanges Execute(ref DataFlowContext context, TrackingContext tracking)
    {
        var sourceTags = TagCommandUtil.GetSourceTagRanges(_sources, tracking);

        if (sourceTags == null)
            return null;

        var targetObj = _selectTarget(ref context);
        if (targetObj == null)
            return null;

        // Parameter 4 must hold a boxed int; it is the first position of the target that receives
        // tags.
        var start = (int)context.ParamArray[_indexParameter];

        return targetObj switch
        {
            string s => ExpandTags(sourceTags, start, s.Length),
            char[] c => ExpandTags(sourceTags, start, c.Length),
            byte[] b => ExpandTags(sourceTags, start, b.Length),
            _        => null
        };
    }

    private TagRanges ExpandTags(TagRanges sourceTags, int start, int length)
    {
        // The span always ends at the last element, so for a target of length 10 and start 4 every
        // tag covers 4 through 9, whatever range it had in the source.
        var end = length - 1;

        var targetTags = new TagRanges();
        for (var i = 0; i < sourceTags.TagRangeList.Count; i++)
        {
            targetTags.AddTagRange(start, end, sourceTags.TagRangeList[i].Tag);
        }

        return targetTags;
    }
}
