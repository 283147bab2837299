/*
 * Turns the text of a Content-Security-Policy header into a CspInstruction by looking up each
 * known directive through the injected value finder and judging its value. The whole header is
 * lower-cased once in Create, and that single string is used for every lookup and check. A header
 * with no "*" anywhere passes the wildcard check for every directive; otherwise each directive's
 * own value is checked. Script, style and plugin-types values must also avoid unsafe-inline and
 * unsafe-eval, and reflected-xss passes only as exactly "1".
 */
using System;
using System.Globalization;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public class CspInstructionFactory : ICspInstructionFactory
    {
        private readonly ICspSettingValueFinder _valueFinder;
        public CspInstructionFactory(ICspSettingValueFinder valueFinder)
        {
            _valueFinder = valueFinder;
        }

        /// <summary>
        /// content must not be null, since ToLower is called on it directly.
        /// </summary>
        public CspInstruction Create(string content)
        {
            return BuildInstruction(content.ToLower(CultureInfo.InvariantCulture));
        }

        private CspInstruction BuildInstruction(string content)
        {
            var instruction = new CspInstruction();
            // If this is true no directive value can hold "*" either, so the per-value check only
            // matters when some "*" exists. Example: "default-src *; script-src 'self'" gives
            // false here, default-src then fails, and script-src passes on its own value.
            var isContentSecure = IsContentSecure(content);

            // One out variable is reused for every directive, so each Value property must be
            // copied right after its call, before the next call overwrites it.
            instruction.BaseUriSecure = IsSettingSecure(content, CspInstruction.BaseUri, isContentSecure, out string tempValue);
            instruction.BaseUriValue = tempValue;

            instruction.DefaultSrcSecure = IsSettingSecure(content, CspInstruction.DefaultSrc, isContentSecure, out tempValue);
            instruction.DefaultSrcValue = tempValue;

            instruction.ConnectSrcSecure = IsSettingSecure(content, CspInstruction.ConnectSrc, isContentSecure, out tempValue);
            instruction.ConnectSrcValue = tempValue;

            instruction.FrameSrcSecure = IsSettingSecure(content, CspInstruction.FrameSrc, isContentSecure, out tempValue);
            instruction.FrameSrcValue = tempValue;

            instruction.MediaSrcSecure = IsSettingSecure(content, CspInstruction.MediaSrc, isContentSecure, out tempValue);
            instruction.MediaSrcValue = tempValue;

            instruction.ObjectSrcSecure = IsSettingSecure(content, CspInstruction.ObjectSrc, isContentSecure, out tempValue);
            instruction.ObjectSrcValue = tempValue;

            // Script, style and plugin-types use the stricter check that also rejects the unsafe
            // keywords.
            instruction.ScriptSrcSecure = IsSettingSafeAndSecure(content, CspInstruction.ScriptSrc, isContentSecure, out tempValue);
            instruction.ScriptSrcValue = tempValue;

            instruction.StyleSrcSecure = IsSettingSafeAndSecure(content, CspInstruction.StyleSrc, isContentSecure, out tempValue);
            instruction.StyleSrcValue = tempValue;

            instruction.FormActionSecure = IsSettingSecure(content, CspInstruction.FormAction, isContentSecure, out tempValue);
            instruction.FormActionValue = tempValue;

            instruction.FrameAncestorsSecure = IsSettingSecure(content, CspInstruction.FrameAncestors, isContentSecure, out tempValue);
            instruction.FrameAncestorsValue = tempValue;

            instruction.PluginTypesSecure = IsSettingSafeAndSecure(content, CspInstruction.PluginTypes, isContentSecure, out tempValue);
            instruction.PluginTypesValue = tempValue;

            // Compared by exact ordinal match with "1", so values such as "0" or "1 " are not
            // secure.
            tempValue = _valueFinder.Find(content, CspInstruction.ReflectedXss);
            instruction.ReflectedXssSecure = "1".Equals(tempValue, StringComparison.Ordinal);
            instruction.ReflectedXssValue = tempValue;
            return instruction;
        }

        private bool IsSettingSecure(string content, string settingName, bool isContentSecure, out string value)
        {
            value = _valueFinder.Find(content, settingName);
            // A missing directive and an empty or blank one are both judged not secure, so only a
            // present, non-blank value can pass.
            if (value == null)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            return isContentSecure || IsContentSecure(value);
        }

        private bool IsSettingSafeAndSecure(string content, string settingName, bool isContentSecure, out string value)
        {
            value = _valueFinder.Find(content, settingName);
            if (value == null)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            // Example: "'self' 'unsafe-inline'" has no "*", so it passes the first part, but
            // IsContentSafe rejects it and the result is false.
            return (isContentSecure || IsContentSecure(value)) && IsContentSafe(value);
        }

        private static bool IsContentSecure(string value)
        {
            // A plain substring test: any "*" counts, including one inside a host such as
            // "*.example.com".
            return !value.Contains("*");
        }

        private static bool IsContentSafe(string value)
        {
            // Substring tests on the lower-cased text, so quotes around the keywords and their
            // original case do not matter.
            return !value.Contains("unsafe-inline")
                   && !value.Contains("unsafe-eval");
        }
    }
}
