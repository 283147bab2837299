using DalteNo;
using DalteNo.Logs;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;
using System;

namespace LanlaTra.Assess.DataFlow.Trigger.Ssrf
{
    public class ObjectUrlEvaluator : ISsrfUrlEvaluator
    {
        private readonly StringUrlEvaluator _stringUrlEvaluator;

        //For now just override the toString and call the StringEvaluator since the only subclass for Uri doesnt do any encoding - with new requirements
        //we may need to look at porting Anltr support to Uris?
        public ObjectUrlEvaluator(StringUrlEvaluator stringUrlEvaluator)
        {
            _stringUrlEvaluator = stringUrlEvaluator;
        }

        public bool IsUrlDangerous(ObjectPattern pattern, object url, TagRanges tagRanges)
        {
            string urlString = null;
            try
            {
                // A null url throws NullReferenceException here, which is caught. The empty result
                // then makes the method return false.
                urlString = url.ToString();
            }
            catch (Exception e)
            {
                Logging.LogDebug(() => $"Exception thrown by object.ToString in {nameof(ObjectUrlEvaluator)}. Exception:{e}");
            }
            // An empty or null string is treated as not dangerous without consulting the string
            // evaluator.
            return !string.IsNullOrEmpty(urlString) && _stringUrlEvaluator.IsUrlDangerous(pattern, urlString, tagRanges);
        }
    }
}
