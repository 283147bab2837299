/*
 * Turns a URL argument of any type into text with ToString and hands that text to the string
 * evaluator, so objects get the same scheme and host checks as strings.
 */
using System;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf {
    public class ObjectUrlEvaluator : ISsrfUrlEvaluator {
        public ObjectUrlEvaluator(StringUrlEvaluator stringUrlEvaluator) {
            this.stringUrlEvaluator = stringUrlEvaluator;
        }

        /// <summary>
        /// A ToString that throws is logged at debug level and, like a null or empty result, makes
        /// the URL count as not dangerous.
        /// </summary>
        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges) {
            string stringUrl = null;
            try {
                stringUrl = url.ToString();
            }
            catch (Exception ex) {
                Common.Logs.Logging.LogDebug(() => $"Exception thrown by object.ToString in {nameof(ObjectUrlEvaluator)}. Exception:{ex}");
            }

            return !string.IsNullOrEmpty(stringUrl) && stringUrlEvaluator.IsUrlDangerous(pattern, stringUrl, tagRanges);
        }

        private readonly StringUrlEvaluator stringUrlEvaluator;
    }
}
