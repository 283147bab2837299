/*
 * Removes tag ranges that do not apply to values read from request headers, editing the given list
 * in place. Both methods drop Xss tags unless the key is Referer and drop LimitedChars tags for
 * the content-length key; they differ only in writing that key with a hyphen for header names or
 * an underscore for server-variable names, all compared ignoring case.
 */
using System;
using System.Collections.Generic;
using DalteNo.Policy.Dataflow;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.Creators
{
	public class NvcPropagationTagFilter : INvcPropagationTagFilter
	{
		public void FilterHeaderTagRanges(string keyName, List<TagRange> tagRangeList)
		{
			if (!String.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase))
			{
				tagRangeList.RemoveAll(tr => tr.Tag == EventTag.Xss);
			}

			if (String.Equals(keyName, "Content-Length", StringComparison.OrdinalIgnoreCase))
			{
				tagRangeList.RemoveAll(tr => tr.Tag == EventTag.LimitedChars);
			}
		}

		public void FilterServerVariableTagRanges(string keyName, List<TagRange> tagRangeList)
		{
			if (!String.Equals(keyName, "Referer", StringComparison.OrdinalIgnoreCase))
			{
				tagRangeList.RemoveAll(tr => tr.Tag == EventTag.Xss);
			}

			if (String.Equals(keyName, "Content_Length", StringComparison.OrdinalIgnoreCase))
			{
				tagRangeList.RemoveAll(tr => tr.Tag == EventTag.LimitedChars);
			}
		}
	}
}
