/*
 * Acts as the single entry point for exclusion checks. Initialize builds the URL, input and code
 * processors from the app settings, and each query delegates to the matching processor. Every
 * query is guarded by the _initialized flag, so a call made before Initialize returns false
 * instead of reaching a null processor. Null settings still create all three processors with null
 * lists. Calling Initialize again replaces every processor with one built from the new settings.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Exclusions
{
    public class ExclusionManager : IExclusionManager
    {
        private UrlExclusionProcessor _urlExclusionProcessor;
        private InputExclusionProcessor _inputExclusionProcessor;
        private CodeExclusionProcessor _codeExclusionProcessor;

        /// <summary>
        /// Set only after all three processors exist; the &amp;&amp; in every query short-circuits
        /// on it.
        /// </summary>
        private bool _initialized;

        public void Initialize(AppExclusionSettings exclusions)
        {
            // With null settings each processor receives a null list; the input and code
            // processors treat that as having no exclusions.
            _urlExclusionProcessor = new UrlExclusionProcessor(exclusions?.UrlExclusions);
            _inputExclusionProcessor = new InputExclusionProcessor(exclusions?.InputExclusions);
            _codeExclusionProcessor = new CodeExclusionProcessor(exclusions?.CodeExclusions);
            _initialized = true;
        }

        public bool HasQuerystringExclusions(ExclusionMode mode)
        {
            return _initialized && _inputExclusionProcessor.HasQuerystringExclusions(mode);
        }

        public bool HasCookieExclusions(ExclusionMode mode)
        {
            return _initialized && _inputExclusionProcessor.HasCookieExclusions(mode);
        }

        public bool HasParameterExclusions(ExclusionMode mode)
        {
            return _initialized && _inputExclusionProcessor.HasParameterExclusions(mode);
        }

        public bool HasHeaderExclusions(ExclusionMode mode)
        {
            return _initialized && _inputExclusionProcessor.HasHeaderExclusions(mode);
        }

        public bool HasBodyExclusions(ExclusionMode mode)
        {
            return _initialized && _inputExclusionProcessor.HasBodyExclusions(mode);
        }

        public bool HasUrlExclusionsForAllRules(ExclusionMode mode)
        {
            return _initialized && _urlExclusionProcessor.HasExclusionsForAllRules(mode);
        }

        public bool HasCodeExclusions(ExclusionMode mode)
        {
            return _initialized && _codeExclusionProcessor.HasExclusions(mode);
        }

        public bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized && _urlExclusionProcessor.IsExcludedByUrl(mode, ruleId, uri);
        }

        public bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized && _inputExclusionProcessor.IsQueryStringExclusion(mode, ruleId, uri);
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized && _inputExclusionProcessor.IsBodyExclusion(mode, ruleId, uri);
        }
        
        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri,
            ExclusionInputType inputType, string inputName)
        {
            // A missing name is only logged, even before Initialize, and the check still runs. For
            // cookie, header or parameter inputs the input processor cannot match an empty name.
            if (string.IsNullOrEmpty(inputName))
            {
                Logging.LogWarning($"Checking for null inputName for {inputType} ");
            }
            return _initialized && _inputExclusionProcessor.IsInputExclusion(mode, ruleId, uri, inputType, inputName);
        }
        
        /// <summary>
        /// Two overloads accept either structured frames or raw frame strings; both use the same
        /// all-rules-then-rule lookup.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            return _initialized && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
        }

        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack)
        {
            return _initialized && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
        }
    }
}
