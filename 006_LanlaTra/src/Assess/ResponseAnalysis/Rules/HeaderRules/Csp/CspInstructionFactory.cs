/*
 * Builds a CspInstruction from a Content-Security-Policy header value: it lowercases the value,
 * looks up each directive through the value finder and judges what it finds. Most directives count
 * as secure when present, non-blank and free of '*'. Script-src, style-src and plugin-types must
 * also avoid "unsafe-inline" and "unsafe-eval", and reflected-xss must be exactly "1". The '*'
 * test is first run once over the whole header, and every directive shares that result.
 */
using System;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules.Csp
{
    public class CspInstructionFactory : ICspInstructionFactory
    {
        private readonly ICspSettingValueFinder _valueFinder;

        public CspInstructionFactory(ICspSettingValueFinder valueFinder)
        {
            _valueFinder = valueFinder;
        }

        public CspInstruction Create(string content)
		{
            // The invariant culture keeps lowercasing the same on every machine, so the lowercase
            // directive constants match whatever case the header used.
            var lowerCase = content.ToLower(System.Globalization.CultureInfo.InvariantCulture);
            
            return BuildInstruction(lowerCase);
        }

        private CspInstruction BuildInstruction(string content)
        {
            var instruction = new CspInstruction();
            // If the header has no '*' anywhere, every present directive passes this test without
            // its own value being checked. For "default-src 'self'; img-src *" this is false, and
            // default-src then passes only because its own value "'self'" has no '*'.
            var isContentSecure = IsContentSecure(content);

            instruction.BaseUriSecure = IsSettingSecure(content, CspInstruction.BaseUri, isContentSecure, out var value);
            instruction.BaseUriValue = value;

            instruction.DefaultSrcSecure = IsSettingSecure(content, CspInstruction.DefaultSrc, isContentSecure, out value);
            instruction.DefaultSrcValue = value;

            instruction.ConnectSrcSecure = IsSettingSecure(content, CspInstruction.ConnectSrc, isContentSecure, out value);
            instruction.ConnectSrcValue = value;
            
            instruction.FrameSrcSecure = IsSettingSecure(content, CspInstruction.FrameSrc, isContentSecure, out value);
            instruction.FrameSrcValue = value;
            
            instruction.MediaSrcSecure = IsSettingSecure(content, CspInstruction.MediaSrc, isContentSecure, out value);
            instruction.MediaSrcValue = value;

            instruction.ObjectSrcSecure = IsSettingSecure(content, CspInstruction.ObjectSrc, isContentSecure, out value);
            instruction.ObjectSrcValue = value;

            instruction.ScriptSrcSecure = IsSettingSafeAndSecure(content, CspInstruction.ScriptSrc, isContentSecure, out value);
            instruction.ScriptSrcValue = value;

            instruction.StyleSrcSecure = IsSettingSafeAndSecure(content, CspInstruction.StyleSrc, isContentSecure, out value);
            instruction.StyleSrcValue = value;
            
            instruction.FormActionSecure = IsSettingSecure(content, CspInstruction.FormAction, isContentSecure, out value);
            instruction.FormActionValue = value;
            
            instruction.FrameAncestorsSecure = IsSettingSecure(content, CspInstruction.FrameAncestors, isContentSecure, out value);
            instruction.FrameAncestorsValue = value;
            
            instruction.PluginTypesSecure = IsSettingSafeAndSecure(content, CspInstruction.PluginTypes, isContentSecure, out value);
            instruction.PluginTypesValue = value;

            // For "reflected-xss 1; default-src 'self'" the finder returns "1" and the flag is
            // true, while "reflected-xss 0" or an absent directive gives false.
            value = _valueFinder.Find(content, CspInstruction.ReflectedXss);
            instruction.ReflectedXssSecure = "1".Equals(value, StringComparison.Ordinal);
            instruction.ReflectedXssValue = value;

            return instruction;
        }

        /// <summary>
        /// Returns false when the directive is absent (null) or blank. For "default-src;" the
        /// finder skips the ';' and returns an empty string, so the result is false.
        /// </summary>
        private bool IsSettingSecure(string content, string settingName, bool isContentSecure, out string value)
        {
            value = _valueFinder.Find(content, settingName);
            if(value == null)
            {
                return false;
            }
            if(string.IsNullOrWhiteSpace(value))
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
            // For "script-src 'self' 'unsafe-inline'" the header has no '*', but the value is
            // unsafe, so the result is false.
            return (isContentSecure || IsContentSecure(value)) && IsContentSafe(value);
        }

        private static bool IsContentSecure(string value)
        {
            // Any '*' counts, including a wildcard inside a host pattern.
            return !value.Contains("*");
        }

        private static bool IsContentSafe(string value)
        {
            return !value.Contains("unsafe-inline") && !value.Contains("unsafe-eval");
        }
    }

}
