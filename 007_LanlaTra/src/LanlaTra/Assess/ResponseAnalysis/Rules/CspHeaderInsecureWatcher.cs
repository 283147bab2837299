using System;
using System.Collections.Generic;
using DalteNo.Logs;
using LanlaTra.Assess.ResponseAnalysis.Instructions;
using DalteNo.Serialization;
using LanlaTra.Sensors.Utilities;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
    /// <summary>
    /// Reports a finding when the content security policy fails any of the checks below; the
    /// serialized per-directive result goes into the finding's "data" property.
    /// </summary>
    public static class CspHeaderInsecureWatcher
    {
        /// <summary>
        /// Looks for an insecure content security policy header and reports that finding.
        /// </summary>
        /// <param name="response">The response in question.</param>
        /// <param name="findings">The list of findings.</param>
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // With no headers at all, this rule stays silent, as does the missing-header rule.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            var headerValue = CspHeaderUtil.GetCspHeaderValue(response);
            // A null value means no policy header; that case is reported by the missing-header
            // rule, not here.
            if (headerValue != null)
            {
                var instruction = ProcessContent(headerValue);
                if (!IsSafe(instruction))
                {
                    Logging.LogDebug(() => "SensorFinding [csp-header-insecure] found for: " + response.RequestUrl);
                    FindingSensors finding = ResponseAnalyzer.CreateFinding("csp-header-insecure", response);
                    // The whole per-directive breakdown is attached so the report shows which
                    // directives failed.
                    string result = JsonUtil.SerializeObject(instruction);
                    finding.Properties.Add("data", result);
                    findings.Add(finding);
                }
            }
        }

        /// <summary>
        /// Processes content security policy setting and returns an instruction with the associated values. For more
        /// information about settings please reference the following url.
        /// http://www.w3.org/TR/2012/WD-CSP-20121108/
        /// </summary>
        /// <param name="content">The Content Security Policy.</param>
        /// <returns>The header value assigned to the name, otherwise null.</returns>
        private static CspInstruction ProcessContent(string content)
        {
            var instruction = new CspInstruction();
            string value;

            // Process the value for all the possible set security actions
            content = content.ToLower();
            // A single asterisk anywhere in the policy sets this false, and the per-directive
            // checks then fall back to their own value alone.
            bool safeUrl = IsContentSecure(content);

            // Get the value for the base-uri header
            if (!instruction.BaseUriSecure)
            {
                value = ProcessSetting("base-uri", content);
                // A directive counts as secure only when present and non-empty; an absent
                // directive yields null and stays insecure.
                instruction.BaseUriSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.BaseUriValue = value;
            }

            if (!instruction.DefaultSrcSecure)
            {
                value = ProcessSetting("default-src", content);
                instruction.DefaultSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.DefaultSrcValue = value;
            }

            if (!instruction.ConnectSrcSecure)
            {
                value = ProcessSetting("connect-src", content);
                instruction.ConnectSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.ConnectSrcValue = value;
            }

            if (!instruction.FrameSrcSecure)
            {
                value = ProcessSetting("frame-src", content);
                instruction.FrameSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.FrameSrcValue = value;
            }


            if (!instruction.MediaSrcSecure)
            {
                value = ProcessSetting("media-src", content);
                instruction.MediaSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.MediaSrcValue = value;
            }

            if (!instruction.ObjectSrcSecure)
            {
                value = ProcessSetting("object-src", content);
                instruction.ObjectSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.ObjectSrcValue = value;
            }

            if (!instruction.ScriptSrcSecure)
            {
                value = ProcessSetting("script-src", content);
                // Script and style sources also fail when they allow unsafe-inline or unsafe-eval.
                instruction.ScriptSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value)) && IsContentSafe(value);
                instruction.ScriptSrcValue = value;
            }

            if (!instruction.StyleSrcSecure)
            {
                value = ProcessSetting("style-src", content);
                instruction.StyleSrcSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value)) && IsContentSafe(value);
                instruction.StyleSrcValue = value;
            }

            if (!instruction.FormActionSecure)
            {
                value = ProcessSetting("form-action", content);
                instruction.FormActionSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.FormActionValue = value;
            }

            if (!instruction.FrameAncestorsSecure)
            {
                value = ProcessSetting("frame-ancestors", content);
                instruction.FrameAncestorsSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value));
                instruction.FrameAncestorsValue = value;
            }

            if (!instruction.PluginTypesSecure)
            {
                value = ProcessSetting("plugin-types", content);
                // Like script and style sources, plugin-types gets both the asterisk check and
                // the unsafe-keyword check.
                instruction.PluginTypesSecure = (string.IsNullOrEmpty(value) == false) && (safeUrl || IsContentSecure(value)) && IsContentSafe(value);
                instruction.PluginTypesValue = value;
            }

            if (!instruction.ReflectedXssSecure)
            {
                value = ProcessSetting(CspInstruction.ReflectedXss, content);
                // Only the exact value "1" passes; "1; mode=block" is cut at the semicolon, but a
                // leading space, as in "reflected-xss 1", gives " 1" and fails.
                instruction.ReflectedXssSecure = "1".Equals(value);
                instruction.ReflectedXssValue = value;
            }

            return instruction;
        }

        /// <summary>
        /// Processes the setting this will break down the header value to search for the given setting, if a value is not
        /// found it will return null.
        /// </summary>
        /// <param name="setting">the setting to find.</param>
        /// <param name="content">the value to process.</param>
        /// <returns>the found value or null.</returns>
        private static string ProcessSetting(string setting, string content)
        {
            var value = (string)null;
            // Only a whole directive name counts, not one inside a longer name or a value.
            var index = IndexOfDirective(content, setting);
            if (index != -1)
            {
                // Skips the name plus one separator character; for "default-src 'self'; ..." the
                // value becomes "'self'". A directive at the very end gives an empty value.
                index = Math.Min(index + setting.Length + 1, content.Length);
                var next = content.IndexOf(';', index);
                value = next == -1 ? content.Substring(index) : content.Substring(index, next - index);
            }

            return value;
        }

        private static int IndexOfDirective(string content, string settingName)
        {
            var index = content.IndexOf(settingName, StringComparison.Ordinal);
            while (index != -1)
            {
                var end = index + settingName.Length;
                var startOk = index == 0 || content[index - 1] == ';' || char.IsWhiteSpace(content[index - 1]);
                var endOk = end == content.Length || content[end] == ';' || char.IsWhiteSpace(content[end]);
                if (startOk && endOk)
                {
                    return index;
                }

                index = content.IndexOf(settingName, index + 1, StringComparison.Ordinal);
            }

            return -1;
        }

        /// <summary>
        /// Returns a boolean indicating safety status of the CSP headers in the given instructions collection.
        /// </summary>
        /// <param name="instructions">The CSP instructions.</param>
        /// <returns>A boolean indicating safe status.</returns>
        private static bool IsSafe(CspInstruction instructions)
        {
            // These five directives are required outright; missing any one makes the policy unsafe
            // regardless of sources.
            if (instructions.FormActionSecure && instructions.FrameAncestorsSecure && instructions.PluginTypesSecure &&
                instructions.ReflectedXssSecure && instructions.BaseUriSecure)
            {
                return AreSourcesSecure(instructions);
            }
            return false;
        }

        /// <summary>
        /// Determines that content is secure based on the existence of an asterisk '*'.
        /// </summary>
        /// <param name="value">The content value.</param>
        /// <returns>True if the content does not contain an asterisk, otherwise false.</returns>
        private static bool IsContentSecure(string value)
        {
            return (value.Contains("*") == false);
        }

        /// <summary>
        /// Determines that content is unsafe based on the existence of specific values.
        /// </summary>
        /// <param name="value">The content value.</param>
        /// <returns>True if the content does not contain the values inside the block, otherwise false.</returns>
        private static bool IsContentSafe(string value)
        {
            return value.Contains("unsafe-inline") == false && value.Contains("unsafe-eval") == false;
        }

        /// <summary>
        /// Determines if selected sources are secure based on the presence of required specific sources.
        /// </summary>
        /// <param name="instructions">The instructions to look through.</param>
        /// <returns>True if the content contains the required sources and are secure.</returns>
        private static bool AreSourcesSecure(CspInstruction instructions)
        {
            // With a secure 'default', every other source must be secure or left unset.
            if (instructions.DefaultSrcSecure)
            {
                // Unset fetch directives fall back to default-src, so they are allowed to be empty
                // here.
                if ((instructions.FrameSrcSecure || string.IsNullOrEmpty(instructions.FrameSrcValue)) &&
                    (instructions.ConnectSrcSecure || string.IsNullOrEmpty(instructions.ConnectSrcValue)) &&
                    (instructions.MediaSrcSecure || string.IsNullOrEmpty(instructions.MediaSrcValue)) &&
                    (instructions.ObjectSrcSecure || string.IsNullOrEmpty(instructions.ObjectSrcValue)) &&
                    (instructions.ScriptSrcSecure || string.IsNullOrEmpty(instructions.ScriptSrcValue)) &&
                    (instructions.StyleSrcSecure || string.IsNullOrEmpty(instructions.StyleSrcValue)))
                {
                    return true;
                }
            }
            // Without a secure 'default', every other source must be secure.
            else if (instructions.ConnectSrcSecure && instructions.FrameSrcSecure && instructions.MediaSrcSecure &&
                     instructions.ObjectSrcSecure && instructions.ScriptSrcSecure && instructions.StyleSrcSecure)
            {
                return true;
            }

            return false;
        }
    }
}
