/*
 * Wraps the URL, input and code exclusion processors behind one interface. Initialize builds all
 * three from the application's exclusion settings. Every query returns false until Initialize has
 * run, and otherwise passes the call straight to the matching processor. NLog logging is used only
 * to warn about input checks made without an input name.
 */
namespace LanlaTra.Exclusions
{
    using System.Collections.Generic;
    using DalteNo.Logs;
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using DalteNo.TeamServerMessages.AppCreate;
    using NLog;

    public class ExclusionManager : IExclusionManager
    {
        private UrlExclusionProcessor _urlExclusionProcessor;
        private InputExclusionProcessor _inputExclusionProcessor;
        private CodeExclusionProcessor _codeExclusionProcessor;
        /// <summary>
        /// Checked first in every query, so calls made before Initialize return false rather than
        /// touching processors that are still null.
        /// </summary>
        private bool _initialized;

        private static readonly ILogger Logger = NLogManager.CreateLogger("ExclusionManager");

        /// <summary>
        /// Null settings still build all three processors, each with a null list, so later queries
        /// find nothing. Calling this again replaces all three processors with new ones.
        /// </summary>
        public void Initialize(AppExclusionSettings exclusions)
        {
            _urlExclusionProcessor = new UrlExclusionProcessor(exclusions != null ? exclusions.UrlExclusions : null);
            _inputExclusionProcessor = new InputExclusionProcessor(exclusions != null ? exclusions.InputExclusions : null);
            _codeExclusionProcessor = new CodeExclusionProcessor(exclusions != null ? exclusions.CodeExclusions : null);
            _initialized = true;
        }

        public bool HasQuerystringExclusions(ExclusionMode mode)
        {
            // The && stops evaluation when not initialized, so the processor field is never
            // dereferenced while still null.
            return _initialized && _inputExclusionProcessor.HasQuerystringExclusions(mode) ;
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

        /// <summary>
        /// Passes the call to IsExcludedByUrl on the URL processor.
        /// </summary>
        public bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized && _urlExclusionProcessor.IsExcludedByUrl(mode, ruleId, uri);
        }

        public bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized
                   && _inputExclusionProcessor.IsQueryStringExclusion(mode, ruleId, uri);
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized
                   && _inputExclusionProcessor.IsBodyExclusion(mode, ruleId, uri);
        }

        public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName)
        {
            // The warning is logged even before initialization, and the check still goes on to the
            // input processor with the empty name.
            if (string.IsNullOrEmpty(inputName))
            {
                Logger.Warn($"Checking for null inputName for {inputType} ");
            }
            return _initialized
                   && _inputExclusionProcessor.IsInputExclusion(mode, ruleId, uri, inputType, inputName);
        }

        /// <summary>
        /// Both overloads pass the stack unchanged to the code processor, which applies its own
        /// null and empty rules per overload.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            return _initialized
                   && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
        }
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<string> stack)
        {
            return _initialized
                   && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
        }
    }
}
