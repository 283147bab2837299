using NLog;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using LanlaTra.Utilities;
using DalteNo.TeamServerMessages.ApplicationActivity;
using DalteNo.Logs;
using DalteNo.TeamServerMessages.Details;
using DalteNo.TeamServerMessages.AppCreate;
using LanlaTra.Model.Http;
using DalteNo.TeamServerMessages.Protect;
using DalteNo.Configurations;
using DalteNo.Serialization;
using DalteNo.Utilities;
using LanlaTra.Product.Shared;
using LanlaTra.Product.Shared.Exclusions;
using LanlaTra.Product.Shared.InputTracing;
using LanlaTra.Product.Protect.Rules.Evaluators;
using DalteNo.TeamServerMessages.Protect.Settings;
using LanlaTra.Product.Shared.InputTracing.Rules;

namespace LanlaTra.Product.Protect.Rules.Pathtraversal
{
    /// <summary>
    /// Generic path traversal protection rule using input tracing
    /// </summary>
    public class PathTraversalInputTracingProtectRule : IPathTraversalInputTracingProtectRule
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("PathTraversalInputTracingProtectRule");

        /// <summary>
        /// This shared instance is returned when there are no inputs. Callers must not add to it.
        /// </summary>
        private static readonly List<PathTraversalDetailsDTM> EmptyMatches = new List<PathTraversalDetailsDTM>();

        public string Id { get { return "path-traversal"; } }

        public ProtectionMode Mode { get; private set; }

        public int DefiniteAttackThreshold { get { return 3; } }

        public int WorthWatchingThreshold { get { return 1; } }

        /// <summary>
        /// the RASP request context
        /// </summary>
        private readonly IRequestContext _requestContext;
        /// <summary>
        /// Configuration object
        /// </summary>
        private readonly IConfiguration _config;

        /// <summary>
        /// Manages sample reporting
        /// </summary>
        private readonly IProtectSampleRecorder _sampleRecorder;

        /// <summary>
        /// manages protect exclusions
        /// </summary>
        private readonly IExclusionManager _exclusionManager;

        /// <summary>
        /// The signature evaluator
        /// </summary>
        private readonly SignatureEvaluator _evaluator;

        /// <summary>
        /// The signature evaluator for the scheme, userinfo, host, and port parts of the URI
        /// </summary>
        private readonly SignatureEvaluator _uriEvaluator;

        /// <summary>
        /// Stack trace provider
        /// </summary>
        private readonly IStackTraceProvider _stackTraceProvider;

        /// <summary>
        /// Provides the proper rule mode
        /// </summary>
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;

        /// <summary>
        /// whether or not resolved path tracking is enabled
        /// </summary>
        private bool _pathResolutionEnabled;
        private readonly IProtectDataSanitizer _protectDataSanitizer;
        private readonly ITelrarioDirectoryProvider _telrarioDirectoryProvider;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="config">the configuration</param>
        /// <param name="requestContext">Provides the current request and its ProtectContext</param>
        /// <param name="sampleRecorder">Recorder of samples</param>
        /// <param name="exclusionManager">excludes from protection with exclusions</param>
        /// <param name="stackTraceProvider">The stack trace provider</param>
        /// <param name="ruleModeEvaluator">The rule mode evaluator</param>
        /// <param name="featuresEvaluator">The features evaluator</param>
        /// <param name="regexFactory">The factory for the signature regexes</param>
        /// <param name="protectDataSanitizer">the sanitizer to use for samples</param>
        /// <param name="telrarioDirectoryProvider">provides the agent's directories</param>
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
            _config = config;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _stackTraceProvider = stackTraceProvider;
            _ruleModeEvaluator = ruleModeEvaluator;
            _evaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            // This is a separate instance from _evaluator, so removing patterns from it for URI
            // inputs does not change how other input types are scored.
            _uriEvaluator = SignatureEvaluatorFactory.CreateForRule(this, config, featuresEvaluator, regexFactory);
            _protectDataSanitizer = protectDataSanitizer;
            _telrarioDirectoryProvider = telrarioDirectoryProvider;

            // This subscription is removed in Dispose. Without that, the config object would keep
            // this rule alive and keep calling Configure.
            _config.ConfigChanged += OnConfigChanged;
            // The rule starts OFF and path resolution starts disabled. Nothing is evaluated until
            // Configure runs, either directly or through a config change.
            Mode = ProtectionMode.OFF;
        }

        /// <summary>
        /// Handles the config changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnConfigChanged(object sender, ConfigValuesChangedEventArgs e)
        {
            // Only these two keys affect Configure. Changes to other keys are ignored.
            if (e.ChangedContainsAny("agent.dotnet.enable_protect_path_resolution", "protect.rules.path-traversal.mode"))
            {
                Configure();
            }
        }

        public void Configure()
        {
            // The mode comes from the evaluator, not directly from config, so it can differ from
            // the raw setting.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.path-traversal.mode", Id);
            _pathResolutionEnabled = _config.GetBoolValue("agent.dotnet.enable_protect_path_resolution");
        }

        public void ConfigureSearchers(ProtectSearcherSettings searcherSettings)
        {
            _evaluator.Configure(searcherSettings, false);
            _uriEvaluator.Configure(searcherSettings, false);
            // The URI evaluator keeps only the patterns with these ids. It runs after the
            // Configure call on the same evaluator, so the narrowing applies to the settings just
            // loaded. The main evaluator keeps its full set.
            _uriEvaluator.RemoveAllPatternsExcept(new List<string> { "12", "3000" });
        }

        /// <summary>
        /// Returns whether the rule should run e.g. is relevant) against an input of the given type.
        /// </summary>
        /// <param name="inputType">the type of input</param>
        /// <returns>true if the rule is relevant to the input type, otherwise false</returns>
        public bool AppliesToInputType(UserInputType inputType)
        {
            // Input types not listed here, such as headers, are never evaluated by this rule.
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
            }

            return false;
        }

        // helps with case where password sent in url e.g. ?Password=Admin@123
        private static readonly string[] _passwordFields = { "pass", "pwd" };

        /// <summary>
        /// Evaluates whether the input looks like an attack.
        /// </summary>
        /// <param name="inputType">one of the values in UserInputType</param>
        /// <param name="inputName">the name of the input that contains the value</param>
        /// <param name="value">the untrimmed input value</param>
        /// <param name="traits">traits learned about this value</param>
        /// <returns>null if the input is not WORTH_WATCHING or EvaluationResult.MATCHEd_SIGNATURE</returns>
        public InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (Mode == ProtectionMode.OFF)
            {
                // While the rule is OFF no input is tracked, so OnFileOpened finds nothing to
                // match.
                return null;
            }

            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            // too short
            if (value.Length < 3)
            {
                // Values of one or two characters are never scored.
                return null;
            }

            // not suspicious for LFI
            if (ProtectHelper.HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                // Values made only of letters and digits cannot hold separators or dots, so they
                // are never scored.
                return null;
            }

            // skip password fields
            if (LooksLikePasswordField(inputName))
            {
                // Any input whose name contains "pass" or "pwd" in any case is skipped. This
                // includes names such as "Password" and "UserPwd".
                return null;
            }

            // lfi
            var trimmed = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(value);

            // The score stays 0 when the evaluator returns null. That is below the worth-watching
            // threshold of 1, so only the null-character check can still flag the input.
            int score = 0;
            InputEvaluation eval = null;
            // URI inputs are scored only with the narrowed pattern set.
            var result = inputType == UserInputType.URI
                         ? _uriEvaluator.Evaluate(trimmed, false)
                         : _evaluator.Evaluate(trimmed, false);

            if (result != null)
            {
                score = result.TotalScore;

                // An attack needs both a high-confidence signature and a score of at least 3. A
                // high-confidence match scoring 2 only becomes WORTH_WATCHING below.
                if (result.MatchedHighConfidenceSignature && score >= DefiniteAttackThreshold)
                {
                    eval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    ProtectHelper.AddFiltersFromResult(eval, result);
                    if (Mode == ProtectionMode.BLOCK_AT_PERIMETER)
                    {
                        var input = new UserInputDTM
                        {
                            Type = inputType,
                            Name = inputName,
                            Value = trimmed,
                            Filters = eval.Filters.ToList(),
                            ConfirmedAttack = true,
                            Effective = false,
                            Time = DateTime.UtcNow
                        };
                        var protectStack = _stackTraceProvider.GenerateProtectStackTrace();
                        ReportInjection(_requestContext.Current, input, null, protectStack, true);
                        // In BLOCK_AT_PERIMETER mode a definite attack is reported and the request
                        // is stopped here, before any file is opened. The sample has Effective
                        // false and no details. In other modes the evaluation is returned so that
                        // OnFileOpened can match the input against a real path later.
                        throw new AttackBlockedException("Path traversal detected by " + Id);
                    }
                }
            }

            // Without an attack signature match, the score may still make the input worth watching
            if (eval == null && score >= WorthWatchingThreshold)
            {
                eval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                ProtectHelper.AddFiltersFromResult(eval, result);
            }

            if (eval != null)
            {
                return eval;
            }

            // This check uses the original value, not the trimmed one, so a null character is seen
            // even if trimming would remove it.
            if (value.IndexOf('\0') == -1)
            {
                return null;
            }

            // Inputs containing a null character are worth watching
            return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
        }

        /// <summary>
        /// Some fields are guaranteed not to contain paths, so ignore them.
        /// </summary>
        /// <param name="inputName">the name of the input that contains the value</param>
        /// <returns>whether it looks like a password field</returns>
        private static bool LooksLikePasswordField(string inputName)
        {
            if (string.IsNullOrEmpty(inputName))
            {
                return false;
            }

            // This is a substring match, not a whole-name match.
            return StringUtil.ContainsAnyOf(inputName, _passwordFields, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks when a file is opened with the provided filepath.
        /// <para>If request data has input traces that match, check in the matching inputs
        ///       for a possible path traversal match</para>
        /// <para>If resolved path tracing is enabled, create a sample where the resolved path ends
        ///       up in a different directory than the input trace</para>
        /// </summary>
        /// <param name="filePath">the path of the file being opened</param>
        /// <param name="trimmedPath">the file path without superfluous characters (e.g whitepsace) used for
        ///                           input tracing matching</param>
        public void OnFileOpened(string filePath, string trimmedPath)
        {
            var path = filePath;

            if (Mode == ProtectionMode.OFF)
            {
                return;
            }

            if (string.IsNullOrEmpty(path))
            {
                return;
            }

            var data = _requestContext.Current;
            // A file opened outside a tracked request is only logged and never blocked.
            if (data?.ProtectContext == null)
            {
                Logger.Warn($"PathTraversalRule: No RASP context found during file opening - {path}");
                return;
            }

            // get the user inputs that are worth watching
            List<UserInputDTM> userInputs = data.ProtectContext.GetInputs(Id);

            if (userInputs.Count == 0)
            {
                // Opens under the agent log directory are kept out of the trace log.
                if (!path.StartsWith(_telrarioDirectoryProvider.LogDirectory))
                {
                    Logger.Trace(() => "PathTraversalRule: No rules worth watching were found during file opening - " + path);
                }

                return;
            }

            // The block decision is made once per file open and applies to every injection found
            // for it.
            bool shouldBlock = ProtectHelper.IsInBlockingMode(this);
            var stack = _stackTraceProvider.GenerateProtectStackTrace();
            // The trimmed path is used for matching, while filePath is used only for the empty
            // check and logging.
            var injections = FindInjections(trimmedPath, userInputs, data.ProtectContext);

            if (injections.Count <= 0)
            {
                return;
            }

            // exclude before throwing AttackBlockedException
            if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect) && _exclusionManager.IsCodeExclusion(ExclusionMode.Protect, "path-traversal", stack))
            {
                return;
            }

            // This is reached only when no code exclusion matches the stack. Every match is
            // reported with the same stack and block flag, and then a single exception is thrown
            // for the whole file open.
            for (var i = 0; i < injections.Count; ++i)
            {
                PathTraversalDetailsDTM injection = injections[i];
                ReportInjection(data, injection.Input, injection, stack, shouldBlock);
            }

            if (shouldBlock)
            {
                throw new AttackBlockedException("Path traversal detected by " + Id);
            }
        }

        /// <summary>
        /// Loops through user inputs until it finds one where the file path contains
        /// an input (e.g. vector) string and returns the injection details, if any.
        /// Otherwise it continues looking for a resolved path match.
        /// </summary>
        /// <seealso cref="https://owasp.org/www-community/attacks/Path_Traversal"/>
        /// <param name="filePath">the file path that is being created/accessed</param>
        /// <param name="inputs">the list of user inputs extracted from the request</param>
        /// <returns>the injection details or an empty list if no attempt at path traversal was found</returns>
        private List<PathTraversalDetailsDTM> FindInjections(string filePath, List<UserInputDTM> inputs, ProtectContext protectContext)
        {
            if (inputs == null || inputs.Count == 0)
            {
                return EmptyMatches;
            }

            var allUserInputMatches = new List<PathTraversalDetailsDTM>();

            for (var i = 0; i < inputs.Count; ++i)
            {
                UserInputDTM input = inputs[i];
                if (input == null)
                {
                    continue;
                }

                // The vector gets the same trimming as the trimmed path passed in, and the
                // comparison ignores case. For example, an input of "..\Secret" matches a path
                // containing "..\secret".
                var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

                // if filepath contains the trimmed input value, then the value hasn't been modified
                if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Effective marks the input as having reached a file open. The recorded sample
                    // carries this flag.
                    input.Effective = true;
                    var injection = new PathTraversalDetailsDTM(filePath, input);
                    allUserInputMatches.Add(injection);
                }
            }

            // Make note of data that result in a file being accessed that is outside of
            // the user supplied directory
            if (_pathResolutionEnabled && Mode == ProtectionMode.MONITORING
                && protectContext.TryGetResolvedPath(filePath, out var resolvedInput))
            {
                // Resolved-path matches are added only in MONITORING mode, so they are reported as
                // suspicious and never cause a block. The same input may already have been added
                // by the substring check above.
                resolvedInput.Effective = true;
                var injection = new PathTraversalDetailsDTM(filePath, resolvedInput);
                allUserInputMatches.Add(injection);
            }

            return allUserInputMatches;
        }

        /// <summary>
        /// Reports a match for path traversal
        /// </summary>
        /// <param name="data">the request info</param>
        /// <param name="input">the user input</param>
        /// <param name="injection">the details of the path traversal match</param>
        /// <param name="stack">the stack trace</param>
        /// <param name="shouldBlock">determines if we actually block or keep track of the sample</param>
        private void ReportInjection(RequestData data, UserInputDTM input, PathTraversalDetailsDTM injection,
           IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {
            // The injection is null on the perimeter-block path, so it is read with ?. here and
            // Details is left null below.
            Logger.Debug(() => $"Path Traversal injection detected. Path: {injection?.Path}, Input: {input.Type}. Vector: {input.GetVector()}.  Should Block: {shouldBlock}");
            var sampleObj = new ProtectRuleSampleDTM
            {
                Details = injection == null ? null : new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(injection))),
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            // A blocked attack is recorded as BLOCKED and everything else as SUSPICIOUS.
            var result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.SUSPICIOUS;
            _sampleRecorder.RecordSample(data, "path-traversal", sampleObj, result, true);
        }

        /// <summary>
        /// Saves the path that resulted in a file being accessed (e.g. "...successful" for C:\...successful)
        /// </summary>
        /// <param name="filePath">the file path that is being created/accessed</param>
        /// <param name="resolvedPath">(e.g. C:\admin\pwd.txt)</param>
        public void OnResolvedPath(string filePath, string resolvedPath)
        {
            // Nothing is saved while resolution is disabled, so FindInjections has no resolved
            // paths to find.
            if (!_pathResolutionEnabled)
            {
                return;
            }

            var data = _requestContext.Current;
            ProtectContext protectContext = data?.ProtectContext;

            if (protectContext == null)
            {
                return;
            }

            // Only the first input whose vector appears in the path is saved against the resolved
            // path. Later inputs that would also match are not tracked.
            foreach (var input in protectContext.GetInputs(Id))
            {
                var vector = PathUtil.TrimWhiteSpaceAndSuperfluousCharacters(input.GetVector());

                // if filepath contains the trimmed input value, then the value hasn't been modified
                if (filePath.IndexOf(vector, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.Trace(() => "Path Traversal tracking path:'" + resolvedPath + "' resolved from vector:'" + vector + "'");
                    // Stop tacking after the first match
                    protectContext.SaveResolvedPath(resolvedPath, input);
                    break;
                }
            }
        }

        public void Dispose()
        {
            _config.ConfigChanged -= OnConfigChanged;
        }
    }
}
