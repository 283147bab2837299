/*
 * Detects path traversal in two phases. EvaluateInput scores each request value with signature
 * evaluators and then blocks it at the perimeter, marks it as worth watching, or ignores it.
 * OnFileOpened later checks the inputs the thread's protect context holds for this rule against
 * the opened path, then reports them and may block. OnResolvedPath can save a resolved path
 * against an input so that FindInjections still correlates it in monitoring mode. Mode and the
 * path-resolution flag come from Configure, which runs again on matching config changes, and
 * Dispose detaches that handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.TeamServerMessages.AppCreate;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Utilities;
using LanlaTra.Product.Protect.Rules.Evaluators;
using LanlaTra.Product.Shared;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;
using NLog;
using DalteNo.TeamServerMessages;
using LanlaTra.Plugins.Rasp;
using ProtectSearcherSettings = DalteNo.TeamServerMessages.Protect.ProtectSearcherSettings;

namespace LanlaTra.Product.Protect.Rules.PathTraversal
{
    public class PathTraversalInputTracingProtectRule : IPathTraversalInputTracingProtectRule, IInputTracingProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(PathTraversalInputTracingProtectRule));
        /// <summary>
        /// FindInjections returns this shared empty list when there is nothing to check, which
        /// avoids an allocation per file open. Because every caller gets the same instance, it must
        /// never be added to.
        /// </summary>
        private static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();

        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IRuleExclusionManager _ruleExclusionManager;
        private readonly SignatureEvaluator _evaluator;
        /// <summary>
        /// This is a second instance built exactly like _evaluator, so that ConfigureSearchers can
        /// narrow it to URI patterns without changing what the general evaluator searches for.
        /// </summary>
        private readonly SignatureEvaluator _uriEvaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;

        /// <summary>
        /// Only Configure sets this flag. It gates OnResolvedPath and the resolved-path branch in
        /// FindInjections.
        /// </summary>
        private bool _pathResolutionEnabled;

        public string Id => "path-traversal";
        public ProtectionMode Mode { get; private set; }

        /// <summary>
        /// A score of 3 or more is an attack only when a high-confidence signature also matched.
        /// Any other score of 1 or more, such as 2, or even 5 without a high-confidence signature,
        /// is treated as worth watching.
        /// </summary>
        public int DefiniteAttackThreshold => 3;
        public int WorthWatchingThreshold => 1;

        /// <summary>
        /// These are matched as case-insensitive substrings of the input name, so "UserPassword"
        /// and "newPwd" both skip evaluation.
        /// </summary>
        private static readonly string[] _passwordFields = new[] {"pass", "pwd"};

        public PathTraversalInputTracingProtectRule(IConfiguration config, IThreadDataContainer threadDataContainer,
            IProtectSampleRecorder sampleRecorder, IRuleExclusionManager ruleExclusionManager,
            IStackTraceProvider stackTraceProvider, IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectFeaturesEvaluator featuresEvaluator, RegexFactory regexFactory,
            IProtectDataSanitizer protectDataSanitizer, ITelrarioDirectoryProvider telrarioDirectoryProvider)
        {
            _config = config;
            // Dispose removes this subscription; without that the config object would keep the
            // rule alive.
            _config.ConfigChanged += OnConfigChanged;

            _threadDataContainer = threadDataContainer;
            _sampleRecorder = sampleRecorder;
            _ruleExclusionManager = ruleExclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
            _telrarioDirectoryProvider = telrarioDirectoryProvider;

            // Mode stays OFF until Configure runs, so EvaluateInput and OnFileOpened do nothing
            // until then.
            Mode = ProtectionMode.OFF;

            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _uriEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these two keys trigger Configure, and any other config change leaves the rule's
            // state untouched.
            if (e.ChangedContainsAny(new[] {"agent.dotnet.enable_protect_path_resolution", "protect.rules.path-traversal.mode"}))
            {
                Configure();
            }
        }

        public void Configure()
        {
            // Both settings are re-read together, so a change to either key refreshes both.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal.mode", Id);
            _pathResolutionEnabled = _config.GetBoolValue("agent.dotnet.enable_protect_path_resolution");
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);

            // URI inputs are only searched for relative path and file extension signatures,
            // which keeps false positives on URIs low.
            _uriEvaluator.Configure(searcherSettings, false);
            // The narrowing is applied after Configure on every ConfigureSearchers call, so a
            // settings update cannot restore the full pattern set on the URI evaluator.
            _uriEvaluator.RemoveAllPatternsExcept(new List<string>
            {
                "12", // relative paths
                "3000"  // file extension
            });
        }

        /// <summary>
        /// Only the listed types are evaluated and traced, and any other UserInputType returns
        /// false.
        /// </summary>
        public bool AppliesToInputType(UserInputType inputType)
        {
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

        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value,
            InputTraits traits)
        {
            // A null return means the input produced no finding and is not traced further.
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            // string.IsNullOrEmpty
            if (value == "" || value == null) return null;

            // Fast length check.
            if (value.Length < 3) return null;

            // A value with only alphanumeric characters has no dots or separators, so it cannot
            // express a path traversal.
            if (traits.HasTrait(InputTraits.AlphanumericOnly)) return null;

            // The input name is checked here, not the value, so password-like fields are never
            // scored.
            if (LooksLikePasswordField(inputName)) return null;

            // trim whitespace and control chars from the beginning and end of the value
            var trimmedValue = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);

            // This stays null unless one of the two score thresholds is reached.
            InputEvaluation evaluation = null;

            // if this rule's evaluator has a decent level of confidence that the value contains attack.
            var result = (inputType == UserInputType.URI)
                ? _uriEvaluator.Evaluate(trimmedValue)
                : _evaluator.Evaluate(trimmedValue);

            if (result != null)
            {
                var score = result.TotalScore;

                // a high enough score is only an attack when a high confidence signature matched as well.
                if (score >= DefiniteAttackThreshold && result.MatchedHighConfidenceSignature)
                {
                    evaluation = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    ProtectHelper.AddFiltersFromResult(evaluation, result);

                    // In other active modes the evaluation is returned and the input is traced
                    // until a file opens. In this mode the request is stopped right away, before
                    // any file access.
                    if (Mode == ProtectionMode.BLOCK_AT_PERIMETER)
                    {
                        // Effective is false because no file has been opened with this value yet,
                        // and the sample records the trimmed value.
                        var input = new UserInputDTM
                        {
                            Type = inputType,
                            Name = inputName,
                            Value = trimmedValue,
                            Filters = evaluation.Filters.ToList(),
                            ConfirmedAttack = true,
                            Effective = false,
                            Time = DateTime.UtcNow
                        };

                        // The injection details are null here, so the recorded sample has no
                        // Details payload.
                        ReportInjection(ProtectInfo.Create(_threadDataContainer.ThreadData), input, null,
                            _stackTraceProvider.GenerateProtectStackTrace(), true /* should block */);
                        // The exception is thrown only after ReportInjection, so the sample is
                        // recorded before the request is aborted.
                        throw new AttackBlockedException("Path traversal detected by " + Id);
                    }
                }
                else if (score >= WorthWatchingThreshold)
                {
                    // we've tippy toed up to the step right below the one that seems liker it 
                    // might be the edge of a cliff.
                    evaluation = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    ProtectHelper.AddFiltersFromResult(evaluation, result);
                }
            }


            // a null byte in the input is worth watching in spite of what all the other analysis says.
            if (evaluation == null && (value.IndexOf('\0') != -1))
            {
                return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            }

            // if no signatures matched and we're not worth watching, return null
            return evaluation;
        }

        /// <summary>
        /// Null or empty names return false, so unnamed inputs are still evaluated.
        /// </summary>
        private static bool LooksLikePasswordField(string inputName)
        {
            if (string.IsNullOrEmpty(inputName))
            {
                return false;
            }

            return StringUtil.ContainsAnyOf(inputName, _passwordFields, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The path is matched against traced inputs and reported, and the call throws when the
        /// rule is blocking. Exclusions suppress both the report and the block.
        /// </summary>
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;

            if (threadData.ProtectContext == null)
            {
                // Without a protect context there are no traced inputs to correlate, so the file
                // open is only logged.
                Logger.Warn($"PathTraversalRule: No RASP context found during file opening - {filePath}");
                return;
            }

            // inputs input registered for this app action execution
            var inputs = threadData.ProtectContext?.GetInputs(Id);

            // A null input list falls through to FindInjections, which returns EmptyMatches. Opens
            // of files under the log directory are not traced.
            if (inputs != null && inputs.Count == 0)
            {
                if (!filePath.StartsWith(_telrarioDirectoryProvider.LogDirectory))
                {
                    Logger.Trace(() => $"PathTraversalRule: No rules worth watching were found during file opening - {filePath}");
                }

                return;
            }

            // This is computed once and used both for the samples and for the final throw.
            var shouldBlock = ProtectHelper.IsInBlockingMode(this);

            // The trimmed path, not the raw filePath, is searched for input vectors.
            var injections = FindInjections(trimmedPath, inputs, threadData.ProtectContext);

            if (injections.Count > 0)
            {
                // The stack is generated only when there are matches. One stack serves the
                // exclusion check and every report.
                var stack = _stackTraceProvider.GenerateProtectStackTrace();

                if (_ruleExclusionManager.IsExcluded(Id,
                    threadData.Request,
                    threadData.RequestActivity,
                    stack)
                )
                {
                    // When excluded, nothing is reported or blocked, although FindInjections has
                    // already marked the matched inputs Effective.
                    return;
                }

                // One sample is recorded per matched input, so one path built from two inputs
                // yields two samples.
                foreach (var injection in injections)
                {
                    ReportInjection(ProtectInfo.Create(threadData), injection.Input, injection, stack, shouldBlock);
                }

                if (shouldBlock)
                {
                    throw new AttackBlockedException("Path traversal detected by " + Id);
                }
            }
        }

        private List<PathTraversalDetailsDTM> FindInjections(string filePath, List<UserInputDTM> inputs,
            IProtectContext protectContext)
        {
            if (inputs == null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            var matches = new List<PathTraversalDetailsDTM>();

            for (int i = 0; i < inputs.Count; i++)
            {
                var input = inputs[i];

                if (input == null)
                {
                    continue;
                }

                // Input vectors are trimmed the same way as values in EvaluateInput so that the
                // two phases compare like with like.
                var trimmedValue = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

                // for performance reasons we don't trace values that can't possibly succeed
                if (string.IsNullOrEmpty(trimmedValue))
                {
                    continue;
                }

                // This is a case-insensitive substring test. For example, the input
                // "../../etc/passwd" matches the path "/var/www/../../etc/passwd". Setting
                // Effective changes the input object held in the protect context.
                if (filePath.IndexOf(trimmedValue, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    input.Effective = true;
                    var match = new PathTraversalDetailsDTM(filePath, input);
                    matches.Add(match);
                }
            }

            // Only monitoring mode adds the input saved by OnResolvedPath, and at most one such
            // match is added. It may duplicate an input already matched above.
            if (_pathResolutionEnabled && Mode == ProtectionMode.MONITORING
                                       && protectContext != null
                                       && protectContext.TryGetResolvedPath(filePath, out var resolvedInput))
            {
                var match = new PathTraversalDetailsDTM(filePath, resolvedInput);
                resolvedInput.Effective = true;
                matches.Add(match);
            }

            return matches;
        }

        /// <summary>
        /// This builds one sample and records it as Blocked or Exploited. The perimeter path passes
        /// null details, and OnFileOpened passes the match.
        /// </summary>
        private void ReportInjection(
            ProtectInfo protectInfo,
            UserInputDTM input,
            PathTraversalDetailsDTM injection,
            IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
            bool shouldBlock)
        {
            Logger.Debug(() =>
                $"Path Traversal injection detected. Path: {injection?.Path}, Input: {input?.Type}. Vector: {input?.GetVector()}.  Should Block: {shouldBlock}");

            var sample = new ProtectRuleSampleDTM
            {
                Details = injection != null
                    ? new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection)))
                    : null,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input?.Time ?? DateTime.UtcNow),
            };
            // Any non-blocking report is recorded as Exploited, because it is raised only once a
            // value reached a file path or matched with high confidence.
            RuleAttackResult result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Exploited;
            _sampleRecorder.RecordSample(protectInfo, "path-traversal", sample, result, true);
        }

        // if input is traced we register this path to be instantly correlated on the file activation event
        public void OnResolvedPath(string filePath, string resolvedPath)
        {
            // When path resolution is off, no resolved paths are saved, which matches
            // FindInjections skipping its resolved-path branch.
            if (!_pathResolutionEnabled)
            {
                return;
            }

            var protectContext = _threadDataContainer.ThreadData.ProtectContext;
            if (protectContext == null)
            {
                return;
            }

            foreach (var input in protectContext.GetInputs(Id))
            {
                var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

                // This uses the same trim and substring test as FindInjections, but against the
                // unresolved filePath. Each matching input is saved under resolvedPath.
                if (!string.IsNullOrEmpty(vector) && filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.Trace(() => $"Path Traversal tracking path:'{resolvedPath}' resolved from vector:'{vector}'");

                    protectContext.SaveResolvedPath(resolvedPath, input);
                }
            }
        }

        public void Dispose()
        {
            // The handler is detached so config changes no longer call Configure on a disposed
            // rule.
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
