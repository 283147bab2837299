/*
 * Flags a style attribute whose value uses url( in a property that loads a resource, or a
 * background-image followed by four digits. ImpactOf works on a lowercased copy and requires an
 * '=' right after the first "style". It then checks the text between that point and the first
 * later "url(" against the property regex. FoundEqualsSign skips only whitespace before the '='.
 */
using System.Text.RegularExpressions;
using System.Threading;
using LanlaTra.Protect.Rules.Evaluators;

namespace LanlaTra.Protect.Rules.Xss.Evaluator.Searchers
{
    /// <summary>
    /// Searches for injection of url in a style attribute, which may be useful to an attacker to steal resources
    /// when trying to execute an injected XSS attack.
    /// </summary>
    public class StyleUrlInjectionSearcher : CustomSearcher
    {
        private readonly Regex _checkProperty;

        public StyleUrlInjectionSearcher(RegexFactory regexFactory)
            : base("CS-EVADE-STYLE")
        {
            _checkProperty = regexFactory.Create(@"(?:background(?:\-image)?|border(?:\-image(?:\-source)?)?|content|cursor|list\-style(?:\-image)?|mask(?:\-image)?|offset\-path|src)", checkCompilation: false, compile: false);
        }

        public override int ImpactOf(string value, CancellationToken cancellationToken)
        {
            var local = value.ToLower();
            var index = local.IndexOf("style", System.StringComparison.Ordinal);
            // A "style" at index 0 is treated the same as none, because index must be positive.
            if (index <= 0)
            {
                return (int)BinaryMatchImpact.NoMatch;
            }

            var pos = index + 5;
            // Only an '=' right after the keyword, past any whitespace, counts.
            if (!FoundEqualsSign(local, pos))
            {
                return (int)BinaryMatchImpact.NoMatch;
            }
            var oi = local.IndexOf("url(", index, System.StringComparison.Ordinal);
            // prop is the text from just after "style" up to "url(", including the '=' and any
            // quote. The property regex is unanchored, so a name anywhere in it counts. Example:
            // in <p style="background:url(x)"> prop is ="background: and it matches.
            if (oi > 0 && oi > pos)
            {
                var oj = oi - pos;
                var prop = local.Substring(pos, oj);
                var match = DoesPatternMatch(_checkProperty, prop, 0, nameof(StyleUrlInjectionSearcher));
                if (match != null)
                {
                    if (match.Success)
                    {
                        return (int)BinaryMatchImpact.CriticalWebUsage;
                    }
                }
            }
            if (cancellationToken.IsCancellationRequested)
            {
                return (int)BinaryMatchImpact.NoMatch;
            }
            var bi = local.IndexOf("background-image:", pos, System.StringComparison.Ordinal);
            if (bi > 0)
            {
                // cur is the index just after "background-image:". The digit test reads cur + 1
                // through cur + 4, so the character at cur itself, such as a space, is not
                // checked.
                var cur = bi + 17;
                if (cur + 4 < local.Length &&
                    char.IsDigit(local[cur + 1]) &&
                    char.IsDigit(local[cur + 2]) &&
                    char.IsDigit(local[cur + 3]) &&
                    char.IsDigit(local[cur + 4]))
                {
                    // 1234 is enough control to likely be a problem
                    return (int)BinaryMatchImpact.MatchOrCriticalWebUsage;
                }
            }
            return (int)BinaryMatchImpact.NoMatch;
        }

        private bool FoundEqualsSign(string value, int start)
        {
            for (var i = start; i < value.Length; i++)
            {
                if (value[i] == '=')
                {
                    return true;
                }
                if (!char.IsWhiteSpace(value[i]))
                {
                    return false;
                }
            }
            return false;
        }
    }
}
