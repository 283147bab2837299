namespace LanlaTra.Product.Protect.Rules.Cmdinjection
{
    using DalteNo.Logs;
    using DalteNo.Serialization;
    using DalteNo.TeamServerMessages.ApplicationActivity;
    using DalteNo.TeamServerMessages.AppCreate;
    using DalteNo.TeamServerMessages.Details;
    using LanlaTra.Model.Http;
    using LanlaTra.Product.Shared.Exclusions;
    using LanlaTra.Utilities;
    using NLog;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Protect rule for detecting dangerous paths on command execution calls.
    /// 
    /// The file name and arguments are combined into a single command. Environment variable expansions ($VAR and ${VAR}) are removed,
    /// a brace expansion containing ':' is treated as dangerous, backslashes and quotes are removed, repeated forward slashes are
    /// collapsed and superfluous current directories (/./) are removed. The result is then searched for the following paths:
    /// 
    /// /etc/passwd
    /// /etc/shadow
    /// /etc/hosts
    /// </summary>
    public class CmdInjectionSemanticDangerousPathsProtectRule : IConfigurableProtectRule
    {
        public string Id => "cmd-injection-semantic-dangerous-paths";
        public ProtectionMode Mode { get; private set; }

        private static readonly ILogger Logger = NLogManager.CreateLogger("CmdInjectionSemanticDangerousPathsProtectRule");

        // prevent repeated path delimiters: collapse runs of /
        private static readonly Regex RepeatedForwardSlashRegex = new Regex("//*", RegexOptions.Compiled);

        // remove superfluous current directories: .../subdir/./../... 
        private static readonly Regex SuperfluousCurrentDirectoryRegex = new Regex(@"/\./(\./)*", RegexOptions.Compiled);

        // list of paths that will be analyzed
        private static readonly string[] DangerousPaths = new[]
        {
            "/etc/passwd",
            "/etc/shadow",
            "/etc/hosts"
        };

        private enum ArgScanMode
        {
            Normal,
            Expansion,
            BraceExpansion
        }

        private readonly IRequestContext _requestContext;
        private readonly IProtectSampleRecorder _sampleRecorder;
        private readonly IExclusionManager _exclusionManager;
        private readonly IHttpUtility _httpUtility;
        private readonly IProtectRuleModeEvaluator _ruleModeEvaluator;
        private readonly IProtectDataSanitizer _protectDataSanitizer;

        public CmdInjectionSemanticDangerousPathsProtectRule(
            IRequestContext requestContext,
            IProtectSampleRecorder sampleRecorder,
            IExclusionManager exclusionManager,
            IHttpUtility httpUtility,
            IProtectRuleModeEvaluator ruleModeEvaluator,
            IProtectDataSanitizer protectDataSanitizer)
        {
            _requestContext = requestContext;
            _sampleRecorder = sampleRecorder;
            _exclusionManager = exclusionManager;
            _httpUtility = httpUtility;
            _ruleModeEvaluator = ruleModeEvaluator;
            _protectDataSanitizer = protectDataSanitizer;
        }

        public void Configure()
        {
            // The mode is read once here. Until Configure runs, Mode keeps its default value.
            Mode = _ruleModeEvaluator.GetMode("protect.rules.cmd-injection-semantic-dangerous-paths.mode", Id);
        }

        /// <summary>
        /// Called whenever a command is executed that executes an OS command (eg, Process.Start)
        /// </summary>
        public void OnCommandExecuted(string fileName, string arguments, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // rule is disabled
            if (Mode == ProtectionMode.Off)
            {
                return;
            }

            // bad input
            if (!((string.IsNullOrEmpty(fileName)) && (string.IsNullOrEmpty(arguments))))
            {
                // Code exclusions are checked first, against the call stack. The stack walk
                // happens only if some protect code exclusion exists.
                if (_exclusionManager.HasCodeExclusions(ExclusionMode.Protect))
                {
                    // Check the stack for a code exclusion.
                    if (_exclusionManager.IsCodeExclusion(ExclusionMode.Protect, Id, stack, out var exclusionName))
                    {
                        Logger.Trace(() => $"OnCommandExecuted: Not inspecting {Id} rule due to Code exclusion named: '{exclusionName}'");
                        return;
                    }
                }

                var requestContext = _requestContext.Current;

                // Without a current request, URL exclusions cannot apply. The command is still
                // inspected, and the sample is recorded with a null request.
                if (requestContext != null)
                {
                    // Check the Uri for a URL exclusion
                    if (_exclusionManager.IsDisabledByUrl(ExclusionMode.Protect, Id, requestContext.Uri, out var exclusionName))
                    {
                        Logger.Trace(() => $"OnCommandExecuted: Not inspecting request listening {Id} rule for {requestContext.Uri} due to URL exclusion named '{exclusionName}'");
                        return;
                    }
                }

                Logger.Trace(() => $"OnCommandExecuted: {Id} evaluating cmd '{fileName}' with arguments '{arguments}'");

                // combine the file name and the arguments into a single command string
                string command = string.IsNullOrEmpty(arguments) ? fileName : fileName + (arguments.StartsWith(" ", StringComparison.Ordinal) ? arguments : $" {arguments}");

                CheckForDangerousPath(requestContext, command, stack);
            }
        }

        private void CheckForDangerousPath(
                RequestData requestData,
                string fullCommand,
                IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            if (ContainsDangerousPath(fullCommand))
            {
                var shouldBlock = ProtectHelper.IsInBlockingMode(this);

                // If no request input contains the command, the whole command is reported as an
                // input of unknown type, so a sample is always produced.
                if (!ProtectHelper.TryFindMatchingInput(_httpUtility, requestData, fullCommand, out var input))
                {
                    input = new UserInputDTM
                    {
                        Type = UserInputType.UNKNOWN,
                        Name = string.Empty,
                        Value = fullCommand
                    };
                }

                input.Applicable = true;
                // Effective is false when blocking, because the blocked command never runs.
                input.Effective = !shouldBlock;
                input.ConfirmedAttack = true;
                input.Time = DateTime.UtcNow;

                var report = BuildReport(fullCommand, input, shouldBlock, stack);

                var result = shouldBlock ? RuleAttackResult.Blocked : RuleAttackResult.Succeeded;
                // The sample is recorded before the exception so that blocked attacks are reported
                // too.
                _sampleRecorder.RecordSample(requestData, Id, report, result, true);

                if (shouldBlock)
                {
                    throw new AttackBlockedException($"Command injection dangerous path detected by {Id}");
                }
            }
        }

        private ProtectRuleSampleDTM BuildReport(string fullCommand, UserInputDTM input, bool shouldBlock, IReadOnlyList<ProtectionRuleSampleStackTraceElement> stack)
        {
            // we have a match. Create the details object with simple values. The start/end values cover the whole command as the command doesn't
            // guarantee an exact match. eg /../etc/pass
            CmdInjectionDetailsDTM details = new CmdInjectionDetailsDTM(fullCommand)
            {
                StartIndex = 0,
                EndIndex = fullCommand.Length,
                Input = input
            };

            // Details are sanitized before serialization and embedded as raw JSON, so they are not
            // encoded a second time.
            var detailsObject = new JRaw(JsonUtil.SerializeObject(_protectDataSanitizer.SanitizeDetails(details)));

            // The sample itself
            var sample = new ProtectRuleSampleDTM
            {
                Details = detailsObject,
                Blocked = shouldBlock,
                Stack = stack,
                Input = input,
                Timestamp = new ProtectRuleSampleTimestamp(input.Time)
            };

            return sample;
        }

        /// <summary>
        /// Checks if the command contains a dangerous path.  This method removes environment variable expansions, backslashes and quotes,
        /// collapses repeated and current directory delimiters and then checks if the result contains a dangerous path.
        /// A brace expansion containing ':' is always treated as dangerous.
        /// </summary>
        public static bool ContainsDangerousPath(string command)
        {
            // if no command is present we are done
            if (string.IsNullOrEmpty(command))
            {
                return false;
            }

            var cleanedCommand = new StringBuilder();

            ArgScanMode argScanMode = ArgScanMode.Normal;

            int c = 0;
            int commandLength = command.Length;
            while (c < commandLength)
            {
                char currentChar = command[c];
                // This is null on the last character, so a trailing '$' cannot start an expansion.
                char? nextChar = c < command.Length - 1 ? (char?)command[c + 1] : null;

                // Read & Clean an argument
                switch (argScanMode)
                {
                    case ArgScanMode.Normal:
                        // The '$' itself is never appended when an expansion starts, and neither
                        // are the name characters that follow it.
                        if (IsExpansionStart(currentChar, nextChar))
                        {
                            // switch to environment variable expansion state
                            argScanMode = ArgScanMode.Expansion;
                        }
                        else if (IsBraceExpansionStart(currentChar, nextChar))
                        {
                            argScanMode = ArgScanMode.BraceExpansion;
                            // This skips the '{', and the c++ at the end of the loop skips the
                            // '$', so neither reaches the cleaned command. Everything up to and
                            // including the closing '}' is dropped as well.
                            c++; //discard brace.
                        }
                        else
                        {
                            cleanedCommand.Append(currentChar);
                        }
                        break;
                    case ArgScanMode.Expansion:
                        // A '$' followed by a name character keeps the scan in expansion mode and
                        // is dropped. So "$A$B" vanishes entirely.
                        if (IsExpansionStart(currentChar, nextChar))
                        {
                            // Escaped $
                        }
                        else if (IsBraceExpansionStart(currentChar, nextChar))
                        {
                            // Not simple expansion, it's a brace.
                            argScanMode = ArgScanMode.BraceExpansion;
                            // A "$" seen while already inside a simple expansion can still open a
                            // brace expansion. The same two-character skip applies as when
                            // starting from normal mode.
                            c++; //discard brace.
                        }
                        else if (IsAllowedEnvVarChar(currentChar))
                        {
                            // Continue to expand env var
                        }
                        else
                        {
                            // The first character outside the name set ends the variable, and that
                            // character is kept. For example "/etc$FOO/passwd" becomes
                            // "/etc/passwd".
                            argScanMode = ArgScanMode.Normal;
                            cleanedCommand.Append(currentChar);
                        }
                        break;
                    case ArgScanMode.BraceExpansion:
                        // If we have a match from here, return.
                        if (currentChar == ':')
                        {
                            return true;
                        }
                        // Close out brace expansion mode.
                        if (currentChar == '}')
                        {
                            // The closing '}' is not appended. A brace that is never closed
                            // swallows the rest of the command, so nothing after it is matched
                            // against the paths.
                            argScanMode = ArgScanMode.Normal;
                        }
                        break;
                    default:
                        // Every ArgScanMode value is handled above, so this is reached only if the
                        // enum gains a member.
                        throw new InvalidOperationException();
                }
                c++;
            }

            // remove any injected path delimiters that can bypass detection
            cleanedCommand.Replace(@"\", "").Replace("'", "").Replace("\"", "");

            var matchCommand = cleanedCommand.ToString();

            // prevent repeated path delimiters: collapse runs of /
            matchCommand = RepeatedForwardSlashRegex.Replace(matchCommand, "/");

            // remove superfluous current directories: .../subdir/./../... 
            matchCommand = SuperfluousCurrentDirectoryRegex.Replace(matchCommand, "/");

            foreach (var path in DangerousPaths)
            {
                // each DangerousPath is assumed to be unique and not overlap
                if (matchCommand.IndexOf(path, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool IsExpansionStart(char currentChar, char? nextChar)
        {
            // A '$' at the end of the command, or before a character outside [A-Za-z0-9_] and
            // other than '{', is copied through as a literal.
            return currentChar == '$' && IsAllowedEnvVarChar(nextChar);
        }

        private static bool IsBraceExpansionStart(char currentChar, char? nextChar)
        {
            return currentChar == '$' && nextChar == '{';
        }

        private static bool IsAllowedEnvVarChar(char? nextChar)
        {
            return nextChar != null && ((nextChar >= 'a' && nextChar <= 'z') || (nextChar >= 'A' && nextChar <= 'Z') || (nextChar >= '0' && nextChar <= '9') || nextChar == '_');
        }
    }
}
