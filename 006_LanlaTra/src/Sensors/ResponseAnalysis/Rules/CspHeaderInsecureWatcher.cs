using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.ResponseAnalysis.Instructions;
using LanlaTra.Sensors.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace LanlaTra.Sensors.ResponseAnalysis.Rules
{
    /// <summary>
    /// Flags a response whose Content-Security-Policy header is present but too permissive; a
    /// missing header is left to CspHeaderMissingWatcher, so the two rules never both fire on one
    /// response.
    /// </summary>
    public static class CspHeaderInsecureWatcher
    {
        public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
        {
            // Responses with no headers at all produce no finding here.
            if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
            {
                return;
            }

            // get the CSP value
            var cspHeaderValue = CspHeaderUtil.GetCspHeaderValue(response);
            if (cspHeaderValue != null)
            {
                // we have a Content Security Policy, no need to continue if it has the properties we need
                var instructions = ProcessContent(cspHeaderValue);
                // One insecure verdict yields a single finding, whatever number of directives
                // failed.
                if (!IsSafe(instructions))
                {
                    Logging.Log(LoggingLevel.Debug, () => $"SensorFinding [csp-header-insecure] found for: {response.RequestUrl}");
                    var finding = ResponseAnalyzer.CreateFinding("csp-header-insecure", response);
                    findings.Add(finding);
                }
            }
        }

        /// <summary>
        /// Builds the per-directive verdicts from the whole policy text, lowercased once so every
        /// ordinal search below matches regardless of the header's casing.
        /// </summary>
        private static CspInstruction ProcessContent(string content)
        {
            var settings = new CspInstruction();

            // ToLower uses the current culture; the directive names searched for are plain ASCII.
            var lower = content.ToLower();

            // the whole policy is secure when it holds no wild card at all
            var thorough = IsContentSecure(lower);

            // CSP names are lower case

            // for the majority we use the content that contains a wild card as insecure
            // for script-src and style-src we need to check for both wildcard and unsafe-inline, unsafe-eval

            if (!settings.BaseUriSecure)
            {
                var base_uri = ProcessSetting(CspInstruction.BASE_URI, lower);
                // A directive counts as secure only when present with a value; an absent directive
                // stays false here and AreSourcesSecure decides whether that matters.
                settings.BaseUriSecure = !string.IsNullOrEmpty(base_uri) && (thorough || IsContentSecure(base_uri));
                settings.BaseUriValue = base_uri;
            }

            if (!settings.DefaultSrcSecure)
            {
                var defaultSrc = ProcessSetting(CspInstruction.DEFAULT_SRC, lower);
                settings.DefaultSrcSecure = !string.IsNullOrEmpty(defaultSrc) && (thorough || IsContentSecure(defaultSrc));
                settings.DefaultSrcValue = defaultSrc;
            }

            if (!settings.ConnectSrcSecure)
            {
                var connectSrc = ProcessSetting(CspInstruction.CONNECT_SRC, lower);
                settings.ConnectSrcSecure = !string.IsNullOrEmpty(connectSrc) && (thorough || IsContentSecure(connectSrc));
                settings.ConnectSrcValue = connectSrc;
            }

            if (!settings.FrameSrcSecure)
            {
                var frameSrc = ProcessSetting(CspInstruction.FRAME_SRC, lower);
                settings.FrameSrcSecure = !string.IsNullOrEmpty(frameSrc) && (thorough || IsContentSecure(frameSrc));
                settings.FrameSrcValue = frameSrc;
            }

            if (!settings.MediaSrcSecure)
            {
                var mediaSrc = ProcessSetting(CspInstruction.MEDIA_SRC, lower);
                settings.MediaSrcSecure = !string.IsNullOrEmpty(mediaSrc) && (thorough || IsContentSecure(mediaSrc));
                settings.MediaSrcValue = mediaSrc;
            }

            if (!settings.ObjectSrcSecure)
            {
                var objectSrc = ProcessSetting(CspInstruction.OBJECT_SRC, lower);
                settings.ObjectSrcSecure = !string.IsNullOrEmpty(objectSrc) && (thorough || IsContentSecure(objectSrc));
                settings.ObjectSrcValue = objectSrc;
            }

            if (!settings.ScriptSrcSecure)
            {
                var scriptSrc = ProcessSetting(CspInstruction.SCRIPT_SRC, lower);
                // Script and style sources must also avoid unsafe-inline and unsafe-eval, so a
                // policy with no wildcard can still fail here.
                settings.ScriptSrcSecure = !string.IsNullOrEmpty(scriptSrc) && (thorough || IsContentSecure(scriptSrc)) && IsContentSafe(scriptSrc);
                settings.ScriptSrcValue = scriptSrc;
            }

            if (!settings.StyleSrcSecure)
            {
                var styleSrc = ProcessSetting(CspInstruction.STYLE_SRC, lower);
                settings.StyleSrcSecure = !string.IsNullOrEmpty(styleSrc) && (thorough || IsContentSecure(styleSrc)) && IsContentSafe(styleSrc);
                settings.StyleSrcValue = styleSrc;
            }

            if (!settings.FormActionSecure)
            {
                var formAction = ProcessSetting(CspInstruction.FORM_ACTION, lower);
                settings.FormActionSecure = !string.IsNullOrEmpty(formAction) && (thorough || IsContentSecure(formAction));
                settings.FormActionValue = formAction;
            }

            if (!settings.FrameAncestorsSecure)
            {
                var frameAncestors = ProcessSetting(CspInstruction.FRAME_ANCESTORS, lower);
                settings.FrameAncestorsSecure = !string.IsNullOrEmpty(frameAncestors) && (thorough || IsContentSecure(frameAncestors));
                settings.FrameAncestorsValue = frameAncestors;
            }

            if (!settings.PluginTypesSecure)
            {
                var pluginTypes = ProcessSetting(CspInstruction.PLUGIN_TYPES, lower);
                // Plugin types must also avoid the inline/eval keywords, on top of the wildcard
                // test.
                settings.PluginTypesSecure = !string.IsNullOrEmpty(pluginTypes) && (thorough || IsContentSecure(pluginTypes)) && IsContentSafe(pluginTypes);
                settings.PluginTypesValue = pluginTypes;
            }

            if (!settings.ReflectedXssSecure)
            {
                var reflectedXss = ProcessSetting(CspInstruction.REFLECTED_XSS, lower);
                // Only the exact value "1" passes; "1; mode=block" is cut at the semicolon, so it
                // still yields "1".
                settings.ReflectedXssSecure = "1".Equals(reflectedXss);
                settings.ReflectedXssValue = reflectedXss;
            }

            return settings;
        }


        /// <summary>
        /// Proceses a single parameter of the content e.g. 
        /// 
        /// Content-Security-Policy: default-src 'self' *.youtube.com *.ytimg.com; img-src https://* data:; child-src 'none';
        /// 
        /// i.e. ProcessSetting("default-src", value);
        ///      ProcessSetting("img-src", value);
        ///      ProcessSetting("child-src", value);
        /// 
        /// </summary>
        private static string ProcessSetting(string setting, string content)
        {
            // find the property
            var index = IndexOfDirective(content, setting);

            // the value will be set to null if we don't find it
            string value = null;

            // we found the name of the property, now find the value
            if (index != -1)
            {
                // now get past the property name and the space
                index = System.Math.Min(index + setting.Length + 1, content.Length);

                // now find the semicolon which represents the end of the value
                var end = content.IndexOf(';', index);

                // The last directive often has no trailing semicolon, so the value runs to the end
                // of the text.
                if (end == -1)
                {
                    // Skipping one character after the name assumes a single separating space; a
                    // name at the very end of the text makes index equal the length and yields an
                    // empty value.
                    value = content.Substring(index);
                }
                else
                {
                    // get the length of the value and return it
                    value = content.Substring(index, end - index);
                }
            }

            // Null when the directive is absent; the value keeps any trailing spaces before the
            // semicolon.
            return value;
        }

        private static int IndexOfDirective(string content, string settingName)
        {
            var index = content.IndexOf(settingName, System.StringComparison.Ordinal);
            while (index != -1)
            {
                var end = index + settingName.Length;
                var startOk = index == 0 || content[index - 1] == ';' || char.IsWhiteSpace(content[index - 1]);
                var endOk = end == content.Length || content[end] == ';' || char.IsWhiteSpace(content[end]);
                if (startOk && endOk)
                {
                    return index;
                }

                index = content.IndexOf(settingName, index + 1, System.StringComparison.Ordinal);
            }

            return -1;
        }

        /// <summary>
        /// Get the verdict of the analysis i.e. if there is protection againts XSS or not.
        /// </summary>
        private static bool IsSafe(CspInstruction instructions)
        {

            // set our instructions to be safe unless they have anything to do with XSS
            var safe = instructions.FormActionSecure &&
                       instructions.FrameAncestorsSecure &&
                       instructions.PluginTypesSecure && instructions.ReflectedXssSecure && instructions.BaseUriSecure;

            // Source directives are only examined when every non-source directive already passed.
            if (safe)
            {
                safe = AreSourcesSecure(instructions);
            }

            return safe;

        }

        private static bool IsContentSecure(string value)
        {
            return !value.Contains("*");
        }

        private static bool IsContentSafe(string value)
        {
            return !value.Contains("unsafe-inline") && !value.Contains("unsafe-eval");
        }

        // Check if defaultSrc is safe. Also checking other keys if it's not. 
        private static bool AreSourcesSecure(CspInstruction instructions)
        {
            // CSP 1 says if default is safe then other instruction doesn't have to be
            if (instructions.DefaultSrcSecure)
            {
                if (!instructions.FrameSrcSecure && !string.IsNullOrEmpty(instructions.FrameSrcValue))
                {
                    return false;
                }

                if (!instructions.ConnectSrcSecure && !string.IsNullOrEmpty(instructions.ConnectSrcValue))
                {
                    return false;
                }

                if (!instructions.MediaSrcSecure && !string.IsNullOrEmpty(instructions.MediaSrcValue))
                {
                    return false;
                }

                if (!instructions.ObjectSrcSecure && !string.IsNullOrEmpty(instructions.ObjectSrcValue))
                {
                    return false;
                }

                if (!instructions.ScriptSrcSecure && !string.IsNullOrEmpty(instructions.ScriptSrcValue))
                {
                    return false;
                }

                if (!instructions.StyleSrcSecure && !string.IsNullOrEmpty(instructions.StyleSrcValue))
                {
                    return false;
                }
            }
            // AND - All of these must be set specifically!
            else if (!instructions.ConnectSrcSecure || !instructions.FrameSrcSecure || !instructions.MediaSrcSecure || !instructions.ObjectSrcSecure || !instructions.ScriptSrcSecure || !instructions.StyleSrcSecure)
            {
                return false;
            }

            return true;
        }
    }
}
