using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.Creators
{
    /// <summary>
    /// This class filters tag ranges for headers. No need to store taint on Referrer or Content-Length since it is
    /// trusted by ASP.NET
    /// </summary>
    public class NvcPropagationTagFilter : INvcPropagationTagFilter
    {
        /// <summary>
        /// Only the listed header names change; other names and an empty list leave the tags
        /// untouched.
        /// </summary>
        public void FilterHeaderTagRanges(string keyName, List<TagRange> tagRangeList)
        {
            if (string.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase))
            {
                // Remove Xss tag
                tagRangeList.RemoveAll(tr => tr.Tag == EventTag.Xss);
            }

            if (string.Equals(keyName, "Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                // Remove LimitedChars tag
                tagRangeList.RemoveAll(tr => tr.Tag == EventTag.LimitedChars);
            }
        }

        public void FilterServerVariableTagRanges(string keyName, List<TagRange> tagRangeList)
        {
            if (string.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase))
            {
                // Remove Xss tag
                tagRangeList.RemoveAll(tr => tr.Tag == EventTag.Xss);
            }

            // Server variables spell header names with underscores, so this matches Content_Length
            // rather than Content-Length; comparison ignores case.
            if (string.Equals(keyName, "Content_Length", StringComparison.OrdinalIgnoreCase))
            {
                // Remove LimitedChars tag
                tagRangeList.RemoveAll(tr => tr.Tag == EventTag.LimitedChars);
            }
        }
    }
}
