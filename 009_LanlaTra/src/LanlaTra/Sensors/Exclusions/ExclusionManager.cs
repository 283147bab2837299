using System.Collections.Generic;

using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors.Exclusions
{
    /// <summary>
    /// Provides methods for determining if things (inputs, rules, etc) are excluded.
    /// </summary>
    public class ExclusionManager : IExclusionManager
    {
        /// <summary>
        /// Every processor field is null until Initialize runs, so each query below tests
        /// _initialized first and short-circuits to false rather than dereferencing a null
        /// processor.
        /// </summary>
        private UrlExclusionProcessor _urlProcessor;
        private InputExclusionProcessor _inputProcessor;
        private CodeExclusionProcessor _codeProcessor;
        private bool _initialized;

        /// <summary>
        /// Sets the processor objects based on the passed in server settings.
        /// </summary>
        /// <param name="exclusions">The exclusions sent from the server in app settings</param>
        public void Initialize(AppExclusionSettings exclusions)
        {
            // A null settings object is passed on as null lists, so the processors are still built
            // and the manager still becomes initialized, just with no exclusions from the server.
            _urlProcessor = new UrlExclusionProcessor(exclusions?.UrlExclusions);
            _inputProcessor = new InputExclusionProcessor(exclusions?.InputExclusions);
            _codeProcessor = new CodeExclusionProcessor(exclusions?.CodeExclusions);

            // Set last, after all three processors are assigned, so the queries never see
            // _initialized true while a processor is still unset.
            _initialized = true;
        }

        /// <summary>
        /// Languageful check to see if querystring exclusions exist.
        /// </summary>
        /// <returns>True if there are querystring exclusions</returns>
        public bool HasQuerystringExclusions(ExclusionMode mode)
        {
            // Before Initialize this reports no querystring exclusions rather than throwing; the
            // same pattern holds for every check in this class.
            return _initialized && _inputProcessor.HasQuerystringExclusions(mode);
        }

        /// <summary>
        /// Languageful check to see if cookie exclusions exist.
        /// </summary>
        /// <returns>True if there are cookie exclusions</returns>
        public bool HasCookieExclusions(ExclusionMode mode)
        {
            return _initialized && _inputProcessor.HasCookieExclusions(mode);
        }

        /// <summary>
        /// Languageful check to see if parameter exclusions exist.
        /// </summary>
        /// <returns>True if there are parameter exclusions</returns>
        public bool HasParameterExclusions(ExclusionMode mode)
        {
            return _initialized && _inputProcessor.HasParameterExclusions(mode);
        }

        /// <summary>
        /// Languageful check to see if header exclusions exist.
        /// </summary>
        /// <returns>True if there are header exclusions</returns>
        public bool HasHeaderExclusions(ExclusionMode mode)
        {
            return _initialized && _inputProcessor.HasHeaderExclusions(mode);
        }

        /// <summary>
        /// Languageful check to see if body exclusions exist.
        /// </summary>
        /// <returns>True if there are body exclusions</returns>
        public bool HasBodyExclusions(ExclusionMode mode)
        {
            return _initialized && _inputProcessor.HasBodyExclusions(mode);
        }

        /// <summary>
        /// Checks whether or not there are url exclusions that exist for all rules.
        /// 
        /// Has a rule id of all-rules.
        /// </summary>
        /// <returns>True if there are url exclusions for all rules</returns>
        public bool HasUrlExclusionsForAllRules(ExclusionMode mode)
        {
            // Only exclusions keyed by the all-rules id count here, not exclusions for individual
            // rules.
            return _initialized && _urlProcessor.HasExclusionsForAllRules(mode);
        }

        /// <summary>
        /// Whether or not there are code exclusions at all.
        /// </summary>
        /// <param name="mode">assess/defend/all</param>
        /// <returns>True if there are code exclusions</returns>
        public bool HasCodeExclusions(ExclusionMode mode)
        {
            return _initialized && _codeProcessor.HasExclusions(mode);
        }

        /// <summary>
        /// Checks for url exclusions if the rule has been disabled for this app and if the input was passed in.
        /// </summary>
        /// <param name="mode">assess or defend</param>
        /// <param name="ruleId">the rulename</param>
        /// <param name="uri">will be null when assessing</param>
        /// <returns>True if there is a url exclusion for the rule and input</returns>
        public bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri)
        {
            // The uri is passed through unchanged, including null when assessing; how a null uri
            // matches is left to the url processor.
            return _initialized && _urlProcessor.IsExcludedByUrl(mode, ruleId, uri);
        }

        public bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized && _inputProcessor.IsQueryStringExclusion(mode, ruleId, uri);
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
        {
            return _initialized && _inputProcessor.IsBodyExclusion(mode, ruleId, uri);
        }

        /// <summary>
        /// Determines if a specific input type and name combination are excluded for a given rule
        /// and url.
        /// </summary>
        /// <param name="mode">assess or defend</param>
        /// <param name="ruleId">the rule name</param>
        /// <param name="uri">the uri of the request</param>
        /// <param name="inputType">the type of the rule (e.g. parameter, header, etc)</param>
        /// <param name="inputName">the name of the input (e.g. sessionId)</param>
        public bool IsInputExclusion(
            ExclusionMode mode,
            string ruleId,
            string uri,
            ExclusionInputType inputType,
            string inputName)
        {
            // An empty or null input name is only logged, not rejected, and the lookup below still
            // runs with it.
            if (string.IsNullOrEmpty(inputName))
            {
                DalteNo.Logs.Logging.LogWarning($"Checking for null inputName for {inputType} ");
            }
            
            // The initialization check follows the warning, so the warning is logged even when the
            // manager is not yet initialized.
            return _initialized && _inputProcessor.IsInputExclusion(mode, ruleId, uri, inputType, inputName);
        }

        /// <summary>
        /// Given a ProtectionRuleSampleStackTraceElement for an attack, returns true if a code exclusion contains
        /// the given stack.
        /// </summary>
        /// <param name="mode">Specifies if we're assessing or defending. If the code exclusion is valid, but it doesn't match the mode, we're skipping it</param>
        /// <param name="ruleId">The rule id that we're checking for</param>
        /// <param name="stack">The method call stack for an attack</param>
        /// <returns>True if there is an exclusion for the given attack stack</returns>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack)
        {
            // The list and array overloads share the same guard and differ only in the stack form
            // handed to the processor.
            return _initialized && _codeProcessor.IsCodeExclusion(mode, ruleId, stack);
        }

        /// <summary>
        /// Given a string [] of method calls for an attack, returns true if a code exclusion contains
        /// the given stack
        /// </summary>
        /// <param name="mode">Specifies if we're assessing or defending. If the code exclusion is valid, but it doesn't match the mode, we're skipping it</param>
        /// <param name="ruleId">The rule id that we're checking for</param>
        /// <param name="stack">A string[] representation of the call stack</param>
        /// <returns>True if there is an exclusion for the given attack stack</returns>
        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack)
        {
            return _initialized && _codeProcessor.IsCodeExclusion(mode, ruleId, stack);
        }
    }
}
