/*
 * Decides whether an arbitrary object passed as a URL argument is dangerous by converting it to a
 * string and handing that string, with the same pattern and tag ranges, to the string evaluator.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Model.Trace;
using LanlaTra.Policy.Dataflow;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    public class ObjectUrlEvaluator : ISsrfUrlEvaluator
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ObjectUrlEvaluator));

        private readonly StringUrlEvaluator _stringUrlEvaluator;

        public ObjectUrlEvaluator(StringUrlEvaluator stringUrlEvaluator)
        {
            _stringUrlEvaluator = stringUrlEvaluator;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            string urlString = null;
            // A throwing ToString, including the NullReferenceException from a null url, is logged
            // at debug level and leaves urlString null, so the method returns false instead of
            // propagating the exception.
            try
            {
                urlString = url.ToString();
            }
            catch (Exception e)
            {
                Logger.Debug(() => $"Exception thrown by object.ToString in {nameof(ObjectUrlEvaluator)}. Exception:{e}");
            }

            if (string.IsNullOrEmpty(urlString))
            {
                return false;
            }

            return _stringUrlEvaluator.IsUrlDangerous(pattern, urlString, tagRanges);
        }
    }
}
