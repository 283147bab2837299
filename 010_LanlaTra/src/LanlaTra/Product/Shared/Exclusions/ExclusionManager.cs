/*
 * Keeps one processor per exclusion kind (URL, input, code and queue) and forwards each query to
 * the matching one. Every query first checks _initialized, so all answers are false until
 * Initialize has run with non-null settings. The processor fields start with empty lists, so they
 * are never null before Initialize. Initialize replaces all four processors together, and a later
 * call swaps in the new settings. Each out name is set to null before delegating, so callers see
 * null whenever the processor is not consulted.
 */
using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using NLog;

namespace LanlaTra.Product.Shared.Exclusions
{
    public class ExclusionManager : IExclusionManager
    {
        public const string AssessMode = "assess";

        /// <summary>
        /// The value is "defend", not "protect", so compare against this constant rather than a
        /// literal.
        /// </summary>
        public const string ProtectMode = "defend";

        public const string AllRulesKey = "all-rules";

        /// <summary>
        /// This is the gate for every query method below. It becomes true only at the end of a
        /// successful Initialize.
        /// </summary>
        private bool _initialized;

        static readonly ILogger Logger = NLogManager.CreateLogger("ExclusionManager");

        private UrlExclusionProcessor _urlExclusionProcessor = new UrlExclusionProcessor(new List<UrlExclusion>());

        private InputExclusionProcessor _inputExclusionProcessor =
            new InputExclusionProcessor(new List<InputExclusion>());

        private CodeExclusionProcessor _codeExclusionProcessor = new CodeExclusionProcessor(new List<CodeExclusion>());

        private QueueExclusionProcessor _queueExclusionProcessor =
            new QueueExclusionProcessor(new List<QueueExclusion>());

        public void Initialize(AppExclusionSettings exclusions)
        {
            // Null settings leave the processors and _initialized unchanged. A first call with
            // null therefore keeps every query false, while a later null call keeps the earlier
            // exclusions in force.
            if (null == exclusions)
            {
                Logger.Warn("Skipping initialization of ExclusionManager as exclusions collection is null.");
                return;
            }

            _urlExclusionProcessor = new UrlExclusionProcessor(exclusions.UrlExclusions);
            _inputExclusionProcessor = new InputExclusionProcessor(exclusions.InputExclusions);
            _codeExclusionProcessor = new CodeExclusionProcessor(exclusions.CodeExclusions);
            _queueExclusionProcessor = new QueueExclusionProcessor(exclusions.QueueExclusions);

            // This is set only after all four processors are assigned.
            _initialized = true;
        }

        /// <summary>
        /// An exclusion is valid only when it names at least one mode: a Modes list with one entry
        /// passes, while a null or empty Modes list fails.
        /// </summary>
        public static bool IsValid(RuleExclusion exc)
        {
            return exc.Modes != null && exc.Modes.Count != 0;
        }

        public bool HasQuerystringExclusions(ExclusionMode mode)
        {
            // The && short-circuits, so the processor is not asked anything before Initialize.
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

        /// <summary>
        /// Evaluates whether any url exclusions for all rules exist for this exclusion mode.
        /// </summary>
        public bool HasUrlExclusionsForAllRules(ExclusionMode mode)
        {
            return _initialized && _urlExclusionProcessor.HasExclusionsForAllRules(mode);
        }

        public bool HasCodeExclusions(ExclusionMode mode)
        {
            return _initialized && _codeExclusionProcessor.HasExclusions(mode);
        }

        public bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri, out string exclusionName)
        {
            // An out parameter must be assigned on every path, and the && may skip the call, hence
            // the reset to null first.
            exclusionName = null;
            return _initialized && _urlExclusionProcessor.IsExcludedByUrl(mode, ruleId, uri, out exclusionName);
        }

        public bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName)
        {
            exclusionName = null;
            return _initialized && _inputExclusionProcessor.IsQueryStringExclusion(mode, ruleId, uri, out exclusionName);
        }

        public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri, out string exclusionName)
        {
            exclusionName = null;
            return _initialized && _inputExclusionProcessor.IsBodyExclusion(mode, ruleId, uri, out exclusionName);
        }

        /// <summary>
        /// Returns true if the given input matches an input exclusion for the given type or name.
        /// </summary>
        public bool IsInputExclusion(ExclusionMode mode,
                                     string ruleId,
                                     string uri,
                                     ExclusionInputType inputType,
                                     string inputName,
                                     out string exclusionName)
        {
            exclusionName = null;

            // A null or empty name only produces a warning. The query still proceeds and the
            // processor decides the result.
            if (string.IsNullOrEmpty(inputName))
            {
                Logger.Warn($"Checking for null inputName for {inputType} ");
            }

            return _initialized && _inputExclusionProcessor.IsInputExclusion(mode, ruleId, uri, inputType, inputName, out exclusionName);
        }

        /// <summary>
        /// Returns true if one of the method stacktrace entries matches an exclusion and optionally returns the name of
        /// the matching code exclusion.
        /// </summary>
        public bool IsCodeExclusion(ExclusionMode mode,
                                    string ruleId,
                                    IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
                                    out string exclusionName)
        {
            exclusionName = null;
            // This overload and the next differ only in the element type of the stack they pass
            // along.
            return _initialized && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack, out exclusionName);
        }

        public bool IsCodeExclusion(ExclusionMode mode, string ruleId, IReadOnlyList<string> stack, out string exclusionName)
        {
            exclusionName = null;
            return _initialized && _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack, out exclusionName);
        }

        public bool IsQueueExclusion(ExclusionMode mode, string ruleId, string queueName, out string exclusionName)
        {
            exclusionName = null;
            // Queue exclusions follow the same gate, with the queue name passed through unchanged.
            return _initialized && _queueExclusionProcessor.IsQueueExclusion(mode, ruleId, queueName, out exclusionName);
        }
    }
}
