using System.Collections.Generic;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
    public interface INvcPropagationTagFilter
    {
        void FilterHeaderTagRanges(string keyName, List<TagRange> tagRangeList);
        void FilterServerVariableTagRanges(string keyName, List<TagRange> tagRangeList);
    }
}
