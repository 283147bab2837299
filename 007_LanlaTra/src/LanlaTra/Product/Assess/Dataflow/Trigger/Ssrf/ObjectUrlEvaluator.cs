/*
 * Checks a URL argument of any type for SSRF danger by turning it into text with ToString and
 * passing that text, with the same pattern and tag ranges, to the string evaluator it wraps.
 */
using NLog;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Trigger.Ssrf
{
    public class ObjectUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("ObjectUrlEvaluator");

        private readonly StringUrlEvaluator _stringUrlEvaluator;

        public ObjectUrlEvaluator(StringUrlEvaluator stringUrlEvaluator)
        {
            _stringUrlEvaluator = stringUrlEvaluator;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            var stringUrl = default(string);

            try
            {
                stringUrl = url.ToString();
            }
            catch (System.Exception exception)
            {
                Logger.Debug(() => $"Exception thrown by object.ToString in {nameof(ObjectUrlEvaluator)}. Exception:{exception}");
            }

            // A null url, a ToString that throws or returns null, or an empty result leaves
            // nothing to evaluate, so the URL counts as not dangerous.
            if (string.IsNullOrEmpty(stringUrl))
            {
                return false;
            }

            return _stringUrlEvaluator.IsUrlDangerous(pattern, stringUrl, tagRanges);
        }
    }
}
