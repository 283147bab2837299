using System.Collections.Generic;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public interface IFrameBreakingHeaderInspector
    {
        bool DoHeadersPreventClickJacking(List<TelrarioHttpHeader> headers);
    }
}
