/*
 * Decides whether response headers guard against clickjacking by looking for an X-Frame-Options
 * header, matched by name without regard to case, whose comma-separated values include deny or
 * sameorigin.
 */
using System;
using System.Collections.Generic;
using DalteNo.Utilities;
using LanlaTra.Model;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class FrameBreakingHeaderInspector : IFrameBreakingHeaderInspector
    {
        private const string ClickJackXFrameHeader = "x-frame-options";
        private static readonly string[] ClickJackGoodXFrameValues = new[] { "deny", "sameorigin" };

        /// <summary>
        /// Look for matches of <see href="https://en.wikipedia.org/wiki/Clickjacking">clickjacking</see> headers.
        /// </summary>
        public bool DoHeadersPreventClickJacking(List<TelrarioHttpHeader> headers)
        {
            // A null list counts as unprotected, the same as an empty list or one with no
            // X-Frame-Options header.
            if (headers is null)
            {
                return false;
            }

            // Returns on the first acceptable value, so when several X-Frame-Options headers
            // exist, a later one is read only if the earlier ones gave no match.
            foreach (var header in headers)
            {
                if (!header.Name.Equals(ClickJackXFrameHeader, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var values = StringSplitUtil.Split(header.Value, StringSplitUtil.CommaSeparator);
                for (int i = 0; i < values.Length; i++)
                {
                    var pageValue = values[i];
                    for (int j = 0; j < ClickJackGoodXFrameValues.Length; j++)
                    {
                        var protectedValue = ClickJackGoodXFrameValues[j];
                        // The comparison ignores case, so SAMEORIGIN passes, while a value such as
                        // allow-from matches neither entry and the loop moves on.
                        if (pageValue.Equals(protectedValue, StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
    }
}
