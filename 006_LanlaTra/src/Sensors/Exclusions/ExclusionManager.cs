/*
 * Puts the URL, input and code exclusion processors behind one interface. Initialize builds all
 * three from the settings and passes null lists when the settings object is null, which gives
 * processors with no exclusions. Every query returns false until Initialize has run, because the
 * _initialized check short-circuits before any processor is touched. After that, each call goes
 * straight to the matching processor. Calling Initialize again replaces all three processors.
 */
using System.Collections.Generic;
using DalteNo.TeamServerMessages;
using LanlaTra.Sensors.Exclusions;

namespace LanlaTra.Sensors.Exclusions {
    public class ExclusionManager : IExclusionManager {
        private UrlExclusionProcessor _urlExclusionProcessor;
        private InputExclusionProcessor _inputExclusionProcessor;
        private CodeExclusionProcessor _codeExclusionProcessor;
        /// <summary>
        /// Set only after all three processors are assigned, so a true value means none of the
        /// processor fields is null.
        /// </summary>
        private bool _initialized;

        public void Initialize(AppExclusionSettings exclusions) {
            _urlExclusionProcessor = new UrlExclusionProcessor(exclusions?.UrlExclusions);
            _inputExclusionProcessor = new InputExclusionProcessor(exclusions?.InputExclusions);
            _codeExclusionProcessor = new CodeExclusionProcessor(exclusions?.CodeExclusions);
            _initialized = true;
        }

        public bool HasQuerystringExclusions(ExclusionMode mode) {
            return _initialized && _inputExclusionProcessor.HasQuerystringExclusions(mode);
        }

        public bool HasCookieExclusions(ExclusionMode mode) {
            return _initialized && _inputExclusionProcessor.HasCookieExclusions(mode);
        }

        public bool HasParameterExclusions(ExclusionMode mode) {
            return _initialized && _inputExclusionProcessor.HasParameterExclusions(mode);
        }

        public bool HasHeaderExclusions(ExclusionMode mode) {
            return _initialized && _inputExclusionProcessor.HasHeaderExclusions(mode);
        }

        public bool HasBodyExclusions(ExclusionMode mode) {
            return _initialized && _inputExclusionProcessor.HasBodyExclusions(mode);
        }

        public bool HasUrlExclusionsForAllRules(ExclusionMode mode) {
            return _initialized && _urlExclusionProcessor.HasExclusionsForAllRules(mode);
        }

        public bool HasCodeExclusions(ExclusionMode mode) {
            return _initialized && _codeExclusionProcessor.HasExclusions(mode);
        }

        public bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri) {
            return _initialized && _urlExclusionProcessor.IsExcludedByUrl(mode, ruleId, uri);
        }

        public bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri) {
            return _initialized && _inputExclusionProcessor.IsQueryStringExclusion(mode, ruleId, uri);
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri) {
            return _initialized && _inputExclusionProcessor.IsBodyExclusion(mode, ruleId, uri);
        }

        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName) {
            // The warning is logged whenever the name is null or empty, even before Initialize.
            // The check still runs: the input processor finds no match for name-based types, and
            // body and querystring types ignore the name.
            if(string.IsNullOrEmpty(inputName)) DalteNo.Utilities.Logging.LogWarning($"Checking for null inputName for {inputType} ");
            return _initialized && _inputExclusionProcessor.IsInputExclusion(mode, ruleId, uri, inputType, inputName);
        }

        /// <summary>
        /// Both overloads pass through to the code processor, and the list form renders each frame
        /// with ToString before matching.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack) {
            return _initialized && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
        }

        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack) {
            return _initialized && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
        }

    }
}
