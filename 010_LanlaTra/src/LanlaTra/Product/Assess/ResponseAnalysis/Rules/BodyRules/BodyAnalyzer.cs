using System.Collections.Generic;
using System.Linq;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    /// <summary>
    /// Runs every body rule over a response, but only when at least one rule is enabled, the
    /// content type is missing or mentions "html", and the body is non-empty.
    /// </summary>
    public class BodyAnalyzer : IBodyAnalyzer
    {
        private readonly IEnumerable<IBodyRule> _rules;
        private const string ContentType = "content-type";
        private const string ContentTypeHtml = "html";

        public BodyAnalyzer(IEnumerable<IBodyRule> rules)
        {
            _rules = rules;
        }

        public IEnumerable<FindingSensors> Analyze(ResponseDefinition response)
        {
            // no need to analyze if there are no rules defined that scan the body
            if (_rules.Any(r => r.Enabled) == false)
            {
                yield break;
            }

            string responseBodyContentType = GetContentType(response);
            // no need to analyze the body either if the header Content-Type is not empty and does not contain "html"
            if (ShouldContentTypeBeIgnored(responseBodyContentType))
            {
                yield break;
            }
            string htmlBody = response.ResponseBody;

            // no need to analyze the body either if the body does not exist/is empty
            if (string.IsNullOrEmpty(htmlBody))
            {
                yield break;
            }

            // Rules are iterated lazily; each rule still checks its own Enabled flag, since
            // disabled rules are not filtered out here.
            foreach (var bodyRule in _rules)
            {
                foreach (var finding in bodyRule.Evaluate(response, htmlBody))
                {
                    yield return finding;
                }
            }
        }

        /// <summary>
        /// An empty or missing content type is treated as possibly HTML, so the body is still
        /// analyzed. The Contains check is case-sensitive; header values are lowercased in
        /// GetContentType, but ResponseContentType is returned as is.
        /// </summary>
        private bool ShouldContentTypeBeIgnored(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }

            return !contentType.Contains(ContentTypeHtml);
        }

        /// <summary>
        /// ResponseContentType takes priority; otherwise the first header named "content-type" (any
        /// case) wins. Returns an empty string, never null.
        /// </summary>
        private string GetContentType(ResponseDefinition response)
        {
            if (!string.IsNullOrEmpty(response.ResponseContentType))
            {
                return response.ResponseContentType;
            }

            if (response.ResponseHeaders != null)
            {
                foreach (var header in response.ResponseHeaders)
                {
                    if (string.Equals(header.Name, ContentType, System.StringComparison.OrdinalIgnoreCase))
                    {
                        return header.Value.ToLower();
                    }
                }
            }

            return string.Empty;
        }
    }
}
