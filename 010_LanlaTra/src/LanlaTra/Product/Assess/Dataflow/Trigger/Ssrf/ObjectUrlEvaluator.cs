/*
 * Adapts any URL argument to the string evaluator. The object's ToString result is used as the URL
 * text, and an object whose text cannot be obtained or is empty is judged not dangerous.
 */
using LanlaTra.Instrumentation.Policy.Dataflow;
using LanlaTra.Model.Trace;
using NLog;
using DalteNo.Logs;
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.Ssrf
{
    public class ObjectUrlEvaluator : ISsrfUrlEvaluator
    {
        private readonly StringUrlEvaluator _stringUrlEvaluator;
        private static readonly ILogger Logger = NLogManager.CreateLogger("ObjectUrlEvaluator");

        public ObjectUrlEvaluator(StringUrlEvaluator stringUrlEvaluator)
        {
            _stringUrlEvaluator = stringUrlEvaluator;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            string urlText = null;
            // A throwing ToString, or a null url, is logged at debug level and leaves urlText
            // null, which the next check turns into false.
            try
            {
                urlText = url.ToString();
            } catch(Exception ex)
            {
                Logger.Debug(() => $"Exception thrown by object.ToString in {nameof(ObjectUrlEvaluator)}. Exception:{ex}");
            }

            if (string.IsNullOrEmpty(urlText))
            {
                return false;
            }

            return _stringUrlEvaluator.IsUrlDangerous(pattern, urlText, tagRanges);
        }
    }
}
