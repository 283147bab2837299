/*
 * This code detects path traversal in two stages. First, EvaluateInput scores each request input
 * with a signature evaluator. URI inputs use a second evaluator that keeps only two patterns.
 * Inputs are marked as attacks or worth watching, and in perimeter-blocking mode an attack is
 * reported and blocked at once. Later, when a file is opened, OnFileOpened looks for any input
 * vector the protect context holds for this rule inside the opened path, then reports each match
 * and blocks afterwards if blocking is on. OnResolvedPath saves resolved paths for matching
 * inputs, which FindInjections can also use in monitoring mode. Configure must run before anything
 * is detected, and config changes rerun it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    /// <inheritdoc cref="IPathTraversalInputTracingProtectRule" />
    public class PathTraversalInputTracingProtectRule : IPathTraversalInputTracingProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PathTraversalInputTracingProtectRule");

        /// <summary>
        /// Shared by every call and returned when there are no inputs, so no caller may add to it.
        /// </summary>
        private static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();

        private const string protectPathResolutionEnabledConfigKey = "agent.dotnet.enable_protect_path_resolution";
        private const string protectPathTraversalModeConfigKey = "protect.rules.path-traversal.mode";

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly SignatureEvaluator _evaluator;
        private readonly SignatureEvaluator _uriEvaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;
        /// <summary>
        /// Set only by Configure, so it stays false until Configure has run.
        /// </summary>
        private bool _pathResolutionEnabled;

        public string Id => "path-traversal";
        /// <summary>
        /// Starts as OFF, so EvaluateInput and OnFileOpened do nothing until Configure sets a real
        /// mode.
        /// </summary>
        public ProtectionMode Mode { get; private set; } = ProtectionMode.OFF;
        /// <summary>
        /// An input is an attack only when its score is 3 or more and a high-confidence signature
        /// matched. A score of 4 without a high-confidence signature still counts only as worth
        /// watching.
        /// </summary>
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 1;

        public PathTraversalInputTracingProtectRule(
            IConfiguration config,
            IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder,
            IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator,
            RegexFactory regexFactory,
            IProtectDataSanitizer protectDataSanitizer,
            ITelrarioDirectoryProvider telrarioDirectoryProvider)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            // Two separate evaluators come from the same factory so that the URI one can be cut
            // down to a subset of patterns without affecting the other.
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _uriEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _telrarioDirectoryProvider = telrarioDirectoryProvider;
            // Keeps the mode and path-resolution flag in step with live configuration; Dispose
            // removes this handler.
            _config.ConfigChanged += OnConfigChanged;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Changes to any other keys are ignored, so Mode and _pathResolutionEnabled are only
            // refreshed by these two keys.
            if (e.ChangedContainsAny(protectPathResolutionEnabledConfigKey, protectPathTraversalModeConfigKey))
            {
                Configure();
            }
        }

        /// <inheritdoc />
        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode(protectPathTraversalModeConfigKey, Id);
            _pathResolutionEnabled = _config.GetBoolValue(protectPathResolutionEnabledConfigKey);
        }

        /// <inheritdoc />
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
            _uriEvaluator.Configure(searcherSettings, false);
            // Both evaluators first receive the full settings, then the URI evaluator drops every
            // pattern except the two listed ids. This call must come after Configure, or the
            // Configure call would bring the patterns back.
            _uriEvaluator.RemoveAllPatternsExcept(new List<string> { "12", "3000" });
        }

        /// <inheritdoc />
        public bool AppliesToInputType(UserInputType inputType)
        {
            // Any input type not listed here is never evaluated by this rule.
            switch (inputType)
            {
                case UserInputType.BODY:
                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.PARAMETER_VALUE:
                case UserInputType.URI:
                case UserInputType.JSON_VALUE:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.MULTIPART_NAME:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    return true;
                default:
                    return false;
            }
        }

        /// <inheritdoc />
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            // Only OFF short-circuits; every other mode goes on to scoring.
            switch (Mode)
            {
                case ProtectionMode.OFF:
                    return null;
            }

            // Values shorter than three characters are skipped, so "ab" returns null before any
            // evaluator runs.
            if (value == null || value.Length < 3) return null;
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly)) return null;
            // Named password fields are never scored, whatever their content.
            if (LooksLikePasswordField(inputName)) return null;

            // the DataContext already trims whitespace, but this is protection, so it may be called before that part of the stack
            var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);

            InputEvaluation evaluation = null;

            // currently we have two different type of patterns we search for that are somewhat mutually exclusive
            // so we use the uri evaluator for URI input type and the non-uri evaluator for everything else
            var result = inputType == UserInputType.URI
                ? _uriEvaluator.Evaluate(vector, false)
                : _evaluator.Evaluate(vector, false);

            // A null result means nothing matched, so only the null-byte check below can still
            // flag the input.
            if (result != null)
            {
                var score = result.TotalScore;

                // Both conditions are required; either one alone falls through to the
                // worth-watching check.
                if (score >= DefiniteAttackThreshold &&
                    result.MatchedHighConfidenceSignature)
                {
                    evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);

                    ProtectHelper.AddFiltersFromResult(evaluation, result);

                    // blocks must be done on the same thread that the event occurred on
                    if (Mode == ProtectionMode.BLOCK_AT_PERIMETER)
                    {
                        // The sample carries the trimmed vector. Effective is false because no
                        // file has been opened yet; only FindInjections sets it to true.
                        var input = new UserInputDTM
                        {
                            Type = inputType,
                            Name = inputName,
                            Value = vector,
                            Filters = evaluation.Filters.ToList(),
                            ConfirmedAttack = true,
                            Effective = false,
                            Time = DateTime.UtcNow
                        };

                        // No details object is passed, so the recorded sample has null Details and
                        // is recorded as BLOCKED.
                        ReportInjection(ProtectInfo.Create(_threadDataContainer.ThreadData), input, null,
                            _stackTraceProvider.GenerateProtectStackTrace(), true);

                        // The sample is recorded before throwing, so the block is reported even
                        // though the request stops here.
                        throw new AttackBlockedException("Path traversal detected by " + Id);
                    }
                }
                else if (score >= WorthWatchingThreshold)
                {
                    evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    ProtectHelper.AddFiltersFromResult(evaluation, result);
                }
            }

            // A signature-based evaluation takes priority over the null-byte check.
            if (evaluation != null)
            {
                return evaluation;
            }

            // a null byte in the input is worth watching even without a signature match
            if (value.IndexOf('\0') != -1)
            {
                return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            }

            return null;
        }

        /// <summary>
        /// PERF:Determines if the input name looks like a password field.
        /// </summary>
        /// <param name="inputName">Name of the input.</param>
        /// <returns>True if it is a password field (at least by name); otherwise false.</returns>
        private static bool LooksLikePasswordField(string inputName)
        {
            // The match is a case-insensitive substring test. "userPwd" and "Password" match, and
            // so does "passport", because it contains "pass".
            return inputName != null &&
                   !string.IsNullOrEmpty(inputName) &&
                   StringUtil.ContainsAnyOf(inputName, _passwordFields, StringComparison.OrdinalIgnoreCase);
        }

        private static readonly string[] _passwordFields = new[]
        {
            "pass",
            "pwd"
        };

        /// <inheritdoc />
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            switch (Mode)
            {
                case ProtectionMode.OFF:
                    return;
            }

            // Null or empty paths are ignored before any thread data is read.
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;

            // Without a protect context there are no inputs to compare against, so the file open
            // is only logged.
            if (threadData.ProtectContext == null)
            {
                Logger.Warn($"PathTraversalRule: No RASP context found during file opening - {filePath}");
                return;
            }

            var inputs = threadData.ProtectContext?.GetInputs(Id);

            // An empty input list ends the check early. Opening files under the log directory is
            // not traced here. A null list falls through, and FindInjections then returns the
            // empty shared list.
            if (inputs != null && inputs.Count == 0)
            {
                if (!filePath.StartsWith(_telrarioDirectoryProvider.LogDirectory))
                {
                    Logger.Trace(() => $"PathTraversalRule: No rules worth watching were found during file opening - {filePath}");
                }

                return;
            }

            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // Matching uses trimmedPath, not the raw filePath, which is used above only for the
            // early checks and logging.
            var injections = FindInjections(trimmedPath, inputs, threadData.ProtectContext);

            if (injections.Count <= 0)
            {
                return;
            }

            // The stack trace is built only after at least one injection has been found.
            var stack = _stackTraceProvider.GenerateProtectStackTrace();

            // It's possible for an exclusion to be applied while this is happening,
            // but that data wouldn't be used for analysis until after the full analysis window has expired
            // new analysis windows for the same exclusion would not start until after that
            if (_ruleExclusionManager.IsExcluded(Id, threadData.Request, threadData.RequestActivity, stack))
            {
                // An excluded request produces no samples and is never blocked.
                return;
            }

            // All injections share one stack trace and one block decision.
            foreach (var injection in injections)
            {
                UserInputDTM input = injection.Input;

                ReportInjection(ProtectInfo.Create(threadData), input, injection, stack, shouldBlock);
            }

            // The exception is thrown only after every injection has been reported.
            if (shouldBlock)
            {
                throw new AttackBlockedException("Path traversal detected by " + Id);
            }
        }

        /// <summary>
        /// Each non-null input whose trimmed vector appears in the path, ignoring case, becomes one
        /// detail. For example, the vector "../etc" matches the path "/var/www/../etc/passwd".
        /// Matched inputs are changed in place so that Effective is true.
        /// </summary>
        private List<PathTraversalDetailsDTM> FindInjections(string filePath, List<UserInputDTM> inputs, IProtectContext protectContext)
        {
            if (inputs == null || !inputs.Any())
            {
                return EmptyMatches;
            }

            var result = new List<PathTraversalDetailsDTM>();
            for (var i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];
                if (input != null)
                {
                    var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());
                    if (!string.IsNullOrEmpty(vector))
                    {
                        if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            input.Effective = true;
                            var details = new PathTraversalDetailsDTM(filePath, input);
                            result.Add(details);
                        }
                    }
                }
            }

            // A path saved earlier by OnResolvedPath adds one more detail, but only in MONITORING
            // mode with path resolution enabled. Its input may be the same one already matched
            // directly above.
            if (_pathResolutionEnabled && Mode == ProtectionMode.MONITORING
                && protectContext != null && protectContext.TryGetResolvedPath(filePath, out var resolvedInput))
            {
                    resolvedInput.Effective = true;
                    var pathResolvedDetails = new PathTraversalDetailsDTM(filePath, resolvedInput);
                    result.Add(pathResolvedDetails);
            }

            return result;
        }

        private void ReportInjection(ProtectInfo protectInfo,
            UserInputDTM input, PathTraversalDetailsDTM injection,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
            bool shouldBlock)
        {
            // The injection is null when this is called from EvaluateInput's perimeter block, so
            // the null-conditional operators keep logging from failing.
            Logger.Debug(() => $"Path Traversal injection detected. Path: {injection?.Path}, Input: {input?.Type}. Vector: {input?.GetVector()}.  Should Block: {shouldBlock}");

            // Details are sanitized and serialized only when a file-path injection exists.
            var sample = new ProtectRuleSampleDTM
            {
                Details = injection != null
                    ? new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection)))
                    : null,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input
            };
            // Uses the input's own time when present, otherwise the current time.
            sample.Timestamp = new ProtectRuleSampleTimestamp(input?.Time ?? DateTime.UtcNow);

            _sampleRecorder.RecordSample(protectInfo, Id,
                sample, shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.SUCCEEDED, true);
        }

        /// <inheritdoc />
        public void OnResolvedPath(string filePath, string resolvedPath)
        {
            // When resolution is disabled, nothing is saved, so this rule never records a resolved
            // path.
            if (!_pathResolutionEnabled)
            {
                return;
            }

            var context = _threadDataContainer.ThreadData.ProtectContext;
            if (context == null)
            {
                return;
            }

            // An input is matched against filePath, but it is saved under resolvedPath.
            // FindInjections later looks it up using the path passed to it.
            foreach (var input in context.GetInputs(Id))
            {
                string vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

                if (!string.IsNullOrEmpty(vector) && filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.Trace(() => $"Path Traversal tracking path:'{resolvedPath}' resolved from vector:'{vector}'");
                    context.SaveResolvedPath(resolvedPath, input);
                }
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Unsubscribes the handler added in the constructor so configuration changes no longer
            // reach this instance.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
