using LanlaTra.Model.Trace;
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Instrumentation;

namespace LanlaTra.Assess.DataFlow.Source.Creation
{
    /// <summary>
    /// Creates source events that mark incoming untrusted data as tainted.
    /// </summary>
    public interface ISourceEventBuilder
    {
        /// <summary>
        /// Builds a source event for a string target.
        /// </summary>
        /// <param name="target">The target string.</param>
        /// <param name="tagRangeStart">The index at which to begin marking the target tainted.</param>
        AssessEvent BuildForStringTarget(SourceRule rule, string target, ref DataflowContext context, int tagRangeStart = 0);

        /// <summary>
        /// Builds a source event for a character array target.
        /// </summary>
        /// <param name="target">The target character array.</param>
        /// <param name="tagRangeStart">The index at which to begin marking the target tainted.</param>
        AssessEvent BuildForCharArrayTarget(SourceRule rule, char[] target, ref DataflowContext context, int tagRangeStart = 0);

        /// <summary>
        /// Builds a source event for an object target.
        /// </summary>
        /// <param name="target">The target object.</param>
        AssessEvent BuildForObjectTarget(SourceRule rule, object target, ref DataflowContext context);
    }
}
