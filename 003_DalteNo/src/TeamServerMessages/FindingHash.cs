namespace DalteNo.TeamServerMessages
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    using DalteNo.TeamServerMessages.Finding.Event;

    /// <summary>
    /// Builds the string that duplicate findings are grouped by. Two findings with the same source
    /// string are treated as the same finding, so any change here regroups existing findings.
    /// </summary>
    public static class FindingHash
    {
        /// <summary>
        /// The ruleId is always the prefix of the result. For request-validation-disabled with a
        /// request, only the ruleId and the raw Uri are used.
        /// </summary>
        public static string CreateHashSourceData(
            string ruleId,
            string applicationName,
            HttpRequestDTM request,
            List<EventDTM> events,
            Dictionary<string, string> properties)
        {
            var hashSource = new StringBuilder(ruleId);
            // The rule name is compared exactly and case-sensitively; with a null request the call
            // falls through to the general path.
            if (ruleId == "request-validation-disabled" && request != null)
            {
                hashSource.Append(request.Uri);
            }
            else
            {
                // The appname that we send is a combination of the app name:app code that you see in TS, however there are many client side configurations
                // that allow the customer to set the app name.  If this is the case, the default appname that we send will be overridden and set to their
                // configured AppName.
                // This means that what we send could be all over the place and it could be possible that many apps send the same app name meaning that findings
                // that are actually separate could get hashed to the same finding.  This is NOT ideal, but for now we are okay with it as we are trying to
                // decrease the number of findings posted to TS, so including this will help with that.  However in the future there could be a case where we
                // want to remove this so we are leaving this comment in the code for now to state this could change in the future
                if (applicationName != null)
                {
                    hashSource.Append(applicationName);
                }

                // The normalized URI goes in only for WebAPI or WebForms requests or for response
                // rules, so findings from other frameworks are grouped across URIs.
                AddRequestUriIfNecessary(request, ruleId, hashSource);

                // We want to seperate SQL Injections with different queries into different findings
                AddPropertyDataToHash(ruleId, properties, hashSource);

                // Stack frames are appended last, after the app name, the URI and the properties.
                AddSourceAndTriggerStackFramesToHash(events, hashSource);
            }

            return hashSource.ToString();
        }

        /// <summary>
        /// Given a list of events, we want to create a hash based on the
        /// stack trace of the first and last events. This is how we group relevancy
        /// of the findings. For example cases where we have the same source call
        /// leading to different trace events such as a java query trace, then parse trace.
        /// </summary>
        private static void AddSourceAndTriggerStackFramesToHash(List<EventDTM> events, StringBuilder sb)
        {
            if (events != null)
            {
                // The first event supplies the source frames, and its signatures are concatenated
                // with no separator.
                if (events.Count > 0 && events[0].Stack != null)
                {
                    foreach (var frame in events[0].Stack)
                    {
                        sb.Append(frame.Signature);
                    }
                }

                // Requiring Count > 1 means a single event is not appended twice; with two or more
                // events, the last one supplies the trigger frames.
                if (events.Count > 1 && events[events.Count - 1].Stack != null)
                {
                    foreach (var frame in events[events.Count - 1].Stack)
                    {
                        sb.Append(frame.Signature);
                    }
                }
            }
        }

        private static void AddPropertyDataToHash(string ruleId, Dictionary<string, string> properties, StringBuilder sb)
        {
            if (properties == null)
            {
                return;
            }

            // parameter-pollution findings ignore their properties, so they group only by app, URI
            // and stack.
            if (ruleId == "parameter-pollution")
            {
                // Don't want to include properties
                return;
            }
            else if (ruleId == "autocomplete-missing")
            {
                // First throws InvalidOperationException when there is no "html" key, so
                // autocomplete-missing findings must carry one.
                var propValue = properties.First(p => p.Key == "html").Value;
                if (!string.IsNullOrEmpty(propValue))
                {
                    var tagHead = ExtractFormTagValue(propValue);
                    if (!string.IsNullOrEmpty(tagHead))
                    {
                        sb.Append(tagHead);
                    }
                }
            }
            else
            {
                // order by key to maintain consistent hash which dictionary enumeration doesn't guarantee
                var pairs = properties.OrderBy(x => x.Key);
                foreach (var pair in pairs)
                {
                    // Each pair is written as key=value with no delimiter between pairs. For
                    // example, {b:2, a:1} gives "a=1b=2".
                    sb.Append(pair.Key)
                    .Append("=")
                    .Append(pair.Value);
                }
            }
        }

        /// <summary>
        /// Returns the opening form tag without its closing '&gt;', or empty when the text is not a
        /// form tag that starts exactly with "&lt;form ".
        /// </summary>
        private static string ExtractFormTagValue(string html)
        {
            if (html.StartsWith("<form "))
            {
                var index = html.IndexOf(">");
                // The prefix "<form " holds no '>', so index is either -1 or at least 6, and "> 5"
                // filters out the not-found case. For "<form id=a>" the index is 10 and the result
                // is "<form id=a". Tags whose '>' sits at 100 or beyond are skipped.
                if (index > 5 && index < 100)
                {
                    return html.Substring(0, index);
                }
            }

            return string.Empty;
        }

        private static void AddRequestUriIfNecessary(HttpRequestDTM request, string ruleId, StringBuilder sb)
        {
            if (request != null)
            {
                // Framework checks come first, and the rule list is consulted only for other
                // frameworks.
                if (request.Framework == AspNetFramework.WebAPI ||
                    request.Framework == AspNetFramework.WebForms ||
                    FindingConstants.RESPONSE_RULE_NAMES.Contains(ruleId))
                {
                    sb.Append(request.NormalizedUri);
                }
            }
        }
    }
}
