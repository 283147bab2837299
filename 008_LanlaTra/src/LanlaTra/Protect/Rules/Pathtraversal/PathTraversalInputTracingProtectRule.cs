/*
 * Detects path traversal in two stages. EvaluateInput scores each user input with a signature
 * evaluator and returns an attack or worth-watching result, or throws at once in
 * perimeter-blocking mode. OnFileOpened later checks the inputs that the request's protect context
 * holds for this rule's Id against the path being opened, then records or blocks on a match. When
 * path resolution is enabled, OnResolvedPath saves resolved paths against inputs found in the
 * original path, so that FindInjections can match them in monitoring mode. Mode and the resolution
 * flag are set only by Configure, which also runs whenever either of its config keys changes.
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
using LanlaTra.Exclusions;
using LanlaTra.Model.Http;
using LanlaTra.Protect.Rules.Evaluators;
using LanlaTra.Utilities;
using Newtonsoft.Json.Linq;

// ReSharper disable once CheckNamespace
namespace LanlaTra.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// A protect rule which detects path traversal attacks by validating a user input against an evaluator
    /// </summary>
    public class PathTraversalInputTracingProtectRule 
        : IPathTraversalInputTracingProtectRule, IDisposable
    {
        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(PathTraversalInputTracingProtectRule));
        /// <summary>
        /// Shared list returned by FindInjections when there is nothing to check, which avoids an
        /// allocation; nothing may ever be added to it.
        /// </summary>
        private static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();
        private readonly IConfiguration _config;
        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        /// <summary>
        /// Built the same way as _uriEvaluator but keeps every pattern, and scores all input types
        /// except URI.
        /// </summary>
        private readonly SignatureEvaluator _evaluator;
        /// <summary>
        /// Pruned in ConfigureSearchers to two pattern ids, and used only for URI inputs.
        /// </summary>
        private readonly SignatureEvaluator _uriEvaluator;
        private readonly IStackTraceProvider _stackTraceProvider;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;
        /// <summary>
        /// Defaults to false and is changed only by Configure; it gates OnResolvedPath and the
        /// resolved-path match in FindInjections.
        /// </summary>
        private bool _pathResolutionEnabled;

        /// <inheritdoc/>
        public string Id => "path-traversal";

        /// <inheritdoc />
        public ProtectionMode Mode { get; private set; }

        /// <inheritdoc/>
        public int DefiniteAttackThreshold => 3;

        /// <inheritdoc/>
        public int WorthWatchingThreshold => 1;


        /// <summary>
        /// Constructor
        /// </summary>
        public PathTraversalInputTracingProtectRule(IConfiguration config,
                                                    IRequestContext requestContext,
                                                    IProtectSampleRecorder sampleRecorder,
                                                    IExclusionManager exclusionManager,
                                                    IStackTraceProvider stackTraceProvider,
                                                    IProtectRuleModeEvaluator ruleModeEvaluator,
                                                    IProtectFeaturesEvaluator featuresEvaluator,
                                                    RegexFactory regexFactory, 
                                                    IProtectDataSanitizer protectDataSanitizer, 
                                                    ITelrarioDirectoryProvider telrarioDirectoryProvider)
        {
            _requestContext = requestContext;
            _ruleModeEvaluator = ruleModeEvaluator;
            _exclusionManager = exclusionManager;
            // Both evaluators come from the same factory call, so they start identical; only the
            // pruning in ConfigureSearchers makes them differ.
            _uriEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _protectDataSanitizer = protectDataSanitizer;
            _sampleRecorder = sampleRecorder;
            _stackTraceProvider = stackTraceProvider;
            _telrarioDirectoryProvider = telrarioDirectoryProvider;
            
            _config = config;
            // The config keeps a reference to this rule through the handler until Dispose removes
            // it.
            _config.ConfigChanged += OnConfigChanged;
            
            // Starting OFF means EvaluateInput and OnFileOpened do nothing until Configure has
            // run.
            Mode = ProtectionMode.OFF;
        }

        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only the two keys that Configure reads trigger a reconfigure; any other change is
            // ignored.
            if (e.ChangedContainsAny("agent.dotnet.enable_protect_path_resolution", "protect.rules.path-traversal.mode"))
            {
                Configure();
            }
        }

        /// <inheritdoc />
        public void Configure()
        {
            Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal.mode", Id);
            _pathResolutionEnabled = _config.GetBoolValue("agent.dotnet.enable_protect_path_resolution");
        }

        /// <inheritdoc />
        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            // reconfigure evaluator with any server-provided settings
            _evaluator.Configure(searcherSettings, false);
            // The URI evaluator gets the same server settings first, so the pruning below applies
            // to the patterns just loaded.
            _uriEvaluator.Configure(searcherSettings, false);
            // After this line, URI inputs are matched only against patterns "12" and "3000".
            _uriEvaluator.RemoveAllPatternsExcept(new List<string>() { "12", "3000" });
        }

        /// <inheritdoc/>
        public bool AppliesToInputType(UserInputType inputType)
        {
            // Every type not listed returns false, including MULTIPART_FILENAME.
            switch (inputType)
            {
                // We won't add code filters to PATH_INFO(TARGET)
                case UserInputType.URI:
                    return true;

                case UserInputType.BODY:
                case UserInputType.COOKIE_NAME:
                case UserInputType.COOKIE_VALUE:
                case UserInputType.PARAMETER_NAME:
                case UserInputType.PARAMETER_VALUE:
                case UserInputType.JSON_VALUE:
                case UserInputType.MULTIPART_FIELD_NAME:
                case UserInputType.MULTIPART_NAME:
                case UserInputType.MULTIPART_VALUE:
                case UserInputType.XML_VALUE:
                case UserInputType.DWR_VALUE:
                    // We won't add code filters to MULTIPART_FILENAME
                    return true;
            }

            return false;
        }

        /// <inheritdoc/>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            var totalScore = 0;
            UserInputDTM inputMatch = null;
            InputEvaluation result = null;

            // A null return means no finding for this input.
            if (Mode == ProtectionMode.OFF)
            {
                return null;
            }

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // Values shorter than three characters are never scored, so ".." returns null while
            // "../" goes on to evaluation.
            switch (value.Length)
            {
                case int x when x < 3:
                    return null;
                // For Input Value  
                default:
                    // An input known to hold only letters and digits cannot contain dots or
                    // separators, so it is skipped.
                    if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
                        return null;
                    // Skipped when the name contains "pass" or "pwd" in any case, so a field named
                    // "UserPassword" is never scored, whatever its value.
                    if(LooksLikePasswordField(inputName))
                        return null;

                    // The cleansed value is what gets scored and, when blocking, what is reported
                    // as the input value.
                    string cleansedValue = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);

                    // URI inputs go to the pruned evaluator, and all other types go to the full
                    // one.
                    var evalResult = inputType == UserInputType.URI 
                        ? _uriEvaluator.Evaluate(cleansedValue, false) 
                        : _evaluator.Evaluate(cleansedValue, false);
                    if (evalResult != null)
                    {
                        // The total score determines if this is worth watching or an attack
                        totalScore = evalResult.TotalScore;

                        // An attack needs both a score of at least 3 and a high-confidence
                        // signature. A score of 5 without one falls to the worth-watching branch,
                        // because 5 >= 1.
                        if (totalScore >= DefiniteAttackThreshold && evalResult.MatchedHighConfidenceSignature)
                        {
                            result = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                            ProtectHelper.AddFiltersFromResult(result, evalResult);

                            // Only BLOCK_AT_PERIMETER blocks here; in other modes the attack
                            // evaluation is simply returned.
                            if (Mode == ProtectionMode.BLOCK_AT_PERIMETER)
                            {
                                // block now
                                inputMatch = new UserInputDTM
                                {
                                    Type = inputType,
                                    Name = inputName,
                                    Value = cleansedValue,
                                    Filters = result.Filters.ToList(),
                                    ConfirmedAttack = true,
                                    Effective = false,
                                    Time = DateTime.UtcNow
                                };
                                // No file path exists yet, so the sample carries no details, and
                                // shouldBlock true records it as BLOCKED before the exception is
                                // thrown.
                                ReportInjection(_requestContext.Current,
                                    inputMatch,
                                    null,
                                    _stackTraceProvider.GenerateProtectStackTrace(),
                                    true);
                                throw new AttackBlockedException($"Path traversal detected by {Id}");
                            }
                        }
                        else if (totalScore >= WorthWatchingThreshold)
                        {
                            // matched but wasn't enough to constitute an attack, but still worth saving for later
                            result = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                            ProtectHelper.AddFiltersFromResult(result, evalResult);
                        }
                    }
                    break;
            }

            // A signature result takes precedence over the NUL-byte check, which is reached only
            // after the length, trait and password-name filters have passed.
            if (result != null)
            {
                return (result);
            }
            // Detect a NULL byte
            else if (value.IndexOf('\0') != -1)
            {
                // A value containing a NUL character but scoring nothing is still worth watching,
                // though it carries no filters.
                return (new InputEvaluation(EvaluationResult.WORTH_WATCHING));
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Matched as substrings anywhere in the input name, ignoring case.
        /// </summary>
        static readonly string[] _passwordFields = new[] {
            "pass",
            "pwd"
        };

        /// <summary>
        /// A null or empty name is never treated as a password field.
        /// </summary>
        private static bool LooksLikePasswordField(string inputName) =>
            !string.IsNullOrEmpty(inputName) &&
            inputName.ContainsAnyOf(_passwordFields, StringComparison.OrdinalIgnoreCase);

        /// <inheritdoc />
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            var path = filePath;

            // Ignore rule for empty file paths
            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            // Without a protect context there are no tracked inputs to compare, so the open is
            // only logged.
            RequestData data = _requestContext.Current;
            if (data?.ProtectContext == null)
            {
                Logger.Warn($"PathTraversalRule: No RASP context found during file opening - {path}");
                return;
            }

            // These are the inputs stored under this rule's Id during the current request.
            List<UserInputDTM> ruleInputs = data.ProtectContext.GetInputs(Id);
            if (ruleInputs.Count == 0)
            {
                // Opens under the agent's own log directory produce no trace line, so the agent's
                // writes to its own logs don't flood the trace.
                if (!path.StartsWith(_telrarioDirectoryProvider.LogDirectory))
                {
                    Logger.Trace(() => $"PathTraversalRule: No rules worth watching were found during file opening - {path}");
                }
                return;
            }

            // Read once, so every report and the final throw use the same decision.
            var isInBlockingMode = ProtectHelper.IsInBlockingMode(this);

            // trimmedPath is what gets matched; filePath is used only for the empty check and the
            // log messages.
            List<PathTraversalDetailsDTM> matches = FindInjections(trimmedPath, ruleInputs,data.ProtectContext);

            // If we found a match and it is not in ignore mode, throw an exception if in block mode or record the attack and continue
            // if no match was found, do nothing

            if (matches.Count > 0)
            {
                // Generated once and shared by the exclusion check and every report.
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack = _stackTraceProvider.GenerateProtectStackTrace();

                // Don't record if this match should be skipped
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) &&
                    _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack))
                {
                    // A matching code exclusion drops all matches: nothing is reported and nothing
                    // is blocked, even in blocking mode.
                    return;
                }

                for (var x = 0; x < matches.Count; x++)
                {
                    PathTraversalDetailsDTM match = matches[x];
                    // Each match is reported separately, with its own path details attached.
                    ReportInjection(data, match.Input, match, stack, isInBlockingMode);
                }

                if (isInBlockingMode)
                {
                    // Thrown only after every match has been recorded.
                    throw new AttackBlockedException($"Path traversal detected by {Id}");
                }
            }
        }

        /// <summary>
        /// Returns one entry for each tracked input whose trimmed vector appears in the path,
        /// ignoring case, plus one for a saved resolved path. Matched inputs are marked Effective
        /// in place.
        /// </summary>
        private List<PathTraversalDetailsDTM> FindInjections(
            string filePath, 
            List<UserInputDTM> inputs, 
            ProtectContext protectContext)
        {
            // Make sure we have something to check against
            if (inputs is null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            List<PathTraversalDetailsDTM> matches = new List<PathTraversalDetailsDTM>();

            //attempt to find a match in the file path
            for (var x = 0; x < inputs.Count; x++)
            {
                UserInputDTM input = inputs[x];
                if (input is null)
                {
                    continue;
                }

                // The vector is trimmed with the same helper EvaluateInput applies to values
                // before scoring.
                string vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

                // Exact match: The requested file has an attacker controlled string
                if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // This mutates the input object held by the protect context, so the change is
                    // visible wherever that input is used later.
                    input.Effective = true;
                    matches.Add(new PathTraversalDetailsDTM(filePath, input));
                }

            }

            // A resolved-path lookup runs only in MONITORING mode with resolution enabled, and
            // finds entries saved by OnResolvedPath. An input already matched above can therefore
            // be added a second time.
            if (_pathResolutionEnabled
                && Mode == ProtectionMode.MONITORING
                && protectContext.TryGetResolvedPath(filePath, out UserInputDTM resolvedInput))
            {
                resolvedInput.Effective = true;
                matches.Add(new PathTraversalDetailsDTM(filePath, resolvedInput));
            }

            return matches;
        }

        private void ReportInjection(RequestData data,
                                     UserInputDTM input,
                                     PathTraversalDetailsDTM injection,
                                     IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack,
                                     bool shouldBlock)
        {
            // The message is built lazily. injection is null for perimeter blocks, hence the
            // null-conditional access.
            Logger.Debug(
                () =>
                    $"Path Traversal injection detected. Path: {injection?.Path}, " +
                    $"Input: {input.Type}. Vector: {input.GetVector()}. " +
                    $" Should Block: {shouldBlock}");

            // Details are added only when a path match exists: they are sanitized, serialized,
            // then embedded as raw JSON. The timestamp comes from the input's own Time rather than
            // from now.
            ProtectRuleSampleDTM sample = new ProtectRuleSampleDTM
                                          {
                                              Details = injection != null
                                                            ? new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection)))
                                                            : null,
                                              Blocked = shouldBlock,
                                              Stack = stack,
                                              Input = input,
                                              Timestamp = new ProtectRuleSampleTimestamp(input.Time)
                                          };

            // Anything not blocked is recorded as SUCCESS.
            var attackResult = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.SUCCESS;
            _sampleRecorder.RecordSample(data, Id, sample, attackResult, isProtect: true);
        }

        /// <inheritdoc/>
        public void OnResolvedPath(string filePath, string resolvedPath)
        {
            // This check ignores Mode; only the resolution flag decides whether anything is saved.
            if (!_pathResolutionEnabled)
            {
                return;
            }

            RequestData data = _requestContext.Current;
            ProtectContext context = data?.ProtectContext;
            if (context is null)
            {
                return;
            }

            // For each tracked input whose trimmed vector appears in the original path, the
            // resolved path is saved against it. FindInjections can then match an opened file by
            // its resolved path even when the vector is no longer in it.
            foreach (UserInputDTM input in context.GetInputs(Id))
            {
                string vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());
                if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    continue;
                }

                Logger.Trace(() => $"Path Traversal tracking path:'{resolvedPath}' resolved from vector:'{vector}'");
                context.SaveResolvedPath(resolvedPath, input);
            }
        }

        /// <inheritdoc />
        public void Dispose() => _config.ConfigChanged -= OnConfigChanged;
    }
}
