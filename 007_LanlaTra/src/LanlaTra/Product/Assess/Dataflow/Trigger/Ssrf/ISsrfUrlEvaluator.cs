using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    /// <summary>
    /// Evaluates whether a URL is dangerous (tainted and matched against a DENY object pattern).
    /// </summary>
    public interface ISsrfUrlEvaluator
    {
        /// <param name="tagRanges">Optional tag ranges to be passed around.</param>
        bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges);
    }
}
