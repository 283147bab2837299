using DalteNo;
using DalteNo.TeamServerMessages;
using DalteNo.TeamServerMessages.Details;
using DalteNo.Utilities;
using LanlaTra.Sensors;
using LanlaTra.Sensors.Exclusions;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace LanlaTra.Plugins.Rasp.Rules.Sqlinjection
{
    /// <summary>
    /// Rule for detecting Sql Injection attacks, based upon manually crafted signatures.
    /// Detection occurs via scanning each SQL query executed, comparing with inputs found on the HttpRequest.
    /// </summary>
    public class SQLInjectionRaspRule : SignatureEvaluatorBasedRule
    {
        public SQLInjectionRaspRule()
        {
            // The evaluator is built here, before the field initializers below would matter only
            // because field initializers run first; _definiteAttackThreshold is already 4 when
            // this line runs.
            _evaluator = new SQLInjectionEvaluator(_definiteAttackThreshold);
            _canary = "netspi";
        }

        /// <summary>
        /// Cookie and parameter inputs need a total score of at least this before any signature
        /// result is kept.
        /// </summary>
        private const int CookieMinimum = 4;
        
        public const string ruleId = "sql-injection";

        private const string AuthBypassFilterId = "AUTH-BYPASS-1";

        private const int AuthBypassScore = 2;

        private string _canary = null;

        public override string Id
        {
            get { return ruleId; }
        }

        private SQLInjectionEvaluator _evaluator;

        private int _worthWatchingThreshold = 2;

        private int _definiteAttackThreshold = 4;

        private const int GENERIC_COMPLICATED_MIN_LEN = 10;

        /// <summary>
        /// Counting these evil chars
        /// </summary>
        private const int GENERIC_COMPLICATED_MIN_EVIL_CHARS = 2;

        private const int GENERIC_COMPLICATED_MIN_WHITESPACE = 1;

        public override SignatureEvaluator Evaluator
        {
            get { return _evaluator; }
        }

        public override bool AppliesToInputType(UserInputType inputType)
        {
            return inputType != UserInputType.HTTP_BODY;
        }

        public override int WorthWatchingThreshold => _worthWatchingThreshold;
        public override int DefiniteAttackThreshold => _definiteAttackThreshold;
        
        /// <summary>
        /// Evaluate a single value for possible attack.
        /// </summary>
        public override InputEvaluation EvaluateInput(UserInputType inputType, string inputName, string value, InputTraits traits)
        {
            if (value == null)
            {
                return null;
            }

            // Short-circuit the processing if Content-Type was a multi-part form
            if(IsMultipartContentType(inputType, inputName, value))
            {
                return null;
            }

            // Short-circuit the processing if input was color code
            if(IsColorCode(value))
            {
                return null;
            }

            int valueLength = value.Length;

            // Values shorter than three characters, or made only of letters and digits, carry no
            // signature worth scoring.
            if (valueLength < 3 || HasTrait(traits, InputTraits.AlphanumericOnly))
            {
                return null;
            }

            // Check for frequently occurring values that don't cause issues but also don't have sufficient signatures to evaluate
            // as a short-circuit.
            if (valueLength == 3 && value.IndexOf('#') == -1)
            {
                return null;
            }

            // Values of three to seven characters skip signature scoring and are only checked for
            // a comment token or an OR clause.
            if (valueLength < 8)
            {
                // Look for a smattering of short-vector attacks
                if(HasCommentToken(value) || HasTruingClause(value))
                {
                    return new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                }

                return null;
            }

            // Short letter-and-space values such as a plain phrase are dropped unless they mention
            // true or false, which boolean-based vectors use.
            if (valueLength < 15 
                && HasTrait(traits, InputTraits.AlphanumericAndSpacesOnly)
                && !ContainsBooleans(value))
            {
                // at this length, anything this is only alphanumeric or alphanumeric and spaces 
                // is either an incredibly basic attack or a valid input string that will
                // cause a FP, 
                return null;
            }

            InputEvaluation ourEval = EvaluateOurWay(value);

            // The auth-bypass check only runs when the signatures gave nothing, so it never adds
            // to an existing score.
            if (ourEval == null)
            {
                // Look for other input variants that precede the manual signatures 
                if (IsAuthCommentVector(value))
                {
                    ourEval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    ourEval.AddFilterMatch(AuthBypassFilterId, AuthBypassScore);
                }
            }

            // Cookie and parameter inputs require a higher score before they are reported.
            if(ourEval != null && (inputType == UserInputType.HTTP_COOKIE || inputType == UserInputType.HTTP_PARAMETER))
            {
                int total = ourEval.TotalScore;
                if(total < CookieMinimum)
                {
                    Logging.LogDebug($"{inputType} ticket scored {total} but did not elevated requirement for cookies of {CookieMinimum}");
                    ourEval = null;
                }
            }

            // Look for anything else that might evade our manual checks
            if (ourEval == null && IsGenericComplicatedWorthWatching(value))
            {
                ourEval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
            }

            return ourEval;
        }

        private static bool IsColorCode(string value)
        {
            // Don't waste time with color code checks unless there are only characters present 
            // appropriate for color codes, to save time on processing expensive Regex.
            // valid ColorCode = ^[\$#]?[a-f0-9\-]*$
            if (value.Length == 7 && value[0] == '#')
            {
                for (int i = 1; i < value.Length; i++)
                {
                    if (!StringUtil.IsAlphaNumeric(value, i))
                    {
                        return false;
                    }
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Are we looking at the Content-Type request header and is it a multipart form?
        /// </summary>
        private static bool IsMultipartContentType(UserInputType inputType, string inputName, string inputValue)
        {
            return UserInputType.HTTP_REQUEST_HEADER == inputType
                && string.Compare("Content-Type", inputName, StringComparison.OrdinalIgnoreCase) == 0
                && inputValue.StartsWith("multipart/form-data;", StringComparison.Ordinal);
        }

        private InputEvaluation EvaluateOurWay(string value)
        {
            InputEvaluation ourEval = null;
            SignatureEvaluationResult evaluation = _evaluator.Evaluate(value);
            if (evaluation != null)
            {
                int ourTotal = evaluation.TotalScore;
                // A definite-attack result needs both the threshold and a high-confidence
                // signature; a high score without one is only worth watching.
                if (ourTotal >= DefiniteAttackThreshold && evaluation.MatchedHighConfidenceSignature)
                {
                    ourEval = new InputEvaluation(EvaluationResult.MATCHED_ATTACK_SIGNATURE);
                    AddFiltersToEval(evaluation, ourEval);
                }
                else if (ourTotal >= WorthWatchingThreshold)
                {
                    ourEval = new InputEvaluation(EvaluationResult.WORTH_WATCHING);
                    AddFiltersToEval(evaluation, ourEval);
                }
            }
            return ourEval;
        }

        /// <summary>
        /// Pattern used to look for simple auth bypass signature.
        /// ^[a-zA-Z@\.-]+(\s)*('|")(\s*)(\-\-|#|/\*)(\s*)$
        /// </summary>
        private static readonly Regex SimpleAuthBypassPattern = new Regex(
            @"^[a-zA-Z@\.-]+(\s)*('|"")(\s*)(\-\-|#|/\*)(\s*)$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);


        /// <summary>
        /// Pattern used to look for the OR logical operator
        /// (\s+)or(\s+)
        /// </summary>
        private static readonly Regex OrPattern = new Regex(@"(\s+)or(\s+)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static bool IsAuthCommentVector(string value)
        {
            return SimpleAuthBypassPattern.IsMatch(value);
        }

        private static bool ContainsBooleans(string value)
        {
            return value.IndexOf("true", StringComparison.OrdinalIgnoreCase) != -1
                || value.IndexOf("false", StringComparison.OrdinalIgnoreCase) != -1; 
        }

        public virtual bool HasTruingClause(string value)
        {
            return OrPattern.IsMatch(value);
        }

        private static bool HasCommentToken(string value)
        {
            return (value.IndexOf('#') != -1) || value.Contains("//") || value.Contains("--") || value.Contains("/*");
        }

        /// <summary>
        /// Short-vector tickets can be more complicated than this, but combined with the previous character count
        /// checks this stops all the mundane benign tickets without sacrificing too much accuracy on the malicious side
        /// </summary>
        private bool IsGenericComplicatedWorthWatching(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length < GENERIC_COMPLICATED_MIN_LEN)
            {
                return false;
            }

            int numEvilChars = 0;

            int numWhitespace = 0;

            bool hasComment = HasComment(value);

            if(value.Contains("/*"))
            {
                numEvilChars ++;
            }
            if(value.Contains("*/"))
            {
                numEvilChars ++;
            }

            int max = value.Length;

            for (int i = 0; i < max; i++)
            {
                char c = value[i];

                // Counters stop at their minimums, so the loop only needs to reach the first point
                // where both conditions hold.
                if (numEvilChars < GENERIC_COMPLICATED_MIN_EVIL_CHARS && IsGenericCharacterEvil(c))
                {
                    numEvilChars++;
                }
                if (numWhitespace < GENERIC_COMPLICATED_MIN_WHITESPACE && char.IsWhiteSpace(c))
                {
                    numWhitespace++;
                }

                if (numEvilChars >= GENERIC_COMPLICATED_MIN_EVIL_CHARS && (numWhitespace >= GENERIC_COMPLICATED_MIN_WHITESPACE || hasComment))
                {
                    return true;
                }
            }

            return false;
        }

        private bool IsGenericCharacterEvil(char ch)
        {
            switch (ch)
            {
                case '"': //<--- quote
                case '-':
                case '\'': //<--- single quote
                case ';':
                case ',':
                case ')':
                case '(':
                case '|':
                case '`':
                case '%':
                    return true;
            }
            return false;
        }


        /// <summary>
        /// two separate in sql comments aren't same as "/*" comment open char, but common enough
        /// </summary>
        public static bool HasComment(string value)
        {
            int open = value.IndexOf("/*", StringComparison.OrdinalIgnoreCase);
            int close = value.IndexOf("*/", StringComparison.OrdinalIgnoreCase);

            if (open != -1 && close != -1 && open < close)
            {
                //Found open & close
                return true;
            }
            return false;
        }

        /// <summary>
        /// Called from instrumentation code to process database queries.
        /// </summary>
        /// <param name="type">Database type.</param>
        /// <param name="query">Query about to be executed.</param>
        /// <exception cref="AttackBlockedException">If query contains injection and rule is in Block mode.</exception>
        public void OnDatabaseQueryIssued(DatabaseType type, string query)
        {
            if (RaspManager.Instance.SinksDisabled)
            {
                Logging.LogDebug("Ignoring SQL query because sinks disabled");
                return;
            }

            // A query containing the canary is only logged; detection continues unchanged.
            if (!string.IsNullOrEmpty(_canary) &&
                query.Contains(_canary))
            {
                Logging.LogDebug("SQL canary found. Query: " + query);
            }

            RaspContext context = RaspManager.Instance.CurrentContext;

            if (null != context)
            {
                List<UserInputDTM> inputs = context.GetInputs(this.Id);
                if ((null != inputs) && (0 < inputs.Count))
                {
                    AbstractSQLScanner scanner = GetScanner(type);

                    List<SQLInjectionDetailsDTM> injections =
                        scanner.FindInjections(query, inputs);

                    if (injections.Count > 0)
                    {
                        List<ProtectionRuleSampleStackTraceElement> stack = StackTraceHelper.GenerateRaspStackTrace();

                        // Code exclusions are checked once against a single stack for all
                        // injections in this query, and stop both reporting and blocking.
                        if (ExclusionManager.Instance.IsCodeExclusion(ExclusionMode.Defend, Id, stack))
                        {
                            return;
                        }

                        bool shouldBlock = RaspManager.Instance.IsRuleBlocking(this);

                        // In block mode only the first injection is reported before the exception;
                        // the rest are reported only in monitor mode.
                        for (int i = 0; i < injections.Count; i++)
                        {
                            SQLInjectionDetailsDTM injection = injections[i];
                            ReportInjection(injection, stack, shouldBlock);

                            if (shouldBlock)
                            {
                                Logging.Log(LoggingLevel.DEBUG, () => $"SQL injection detected in {type.ToString()} query. Text: {query}. Start position: {injection.Start}.  End position {injection.End}");
                                // Throwing here is what stops the query from running; callers in
                                // the instrumentation must let this exception propagate.
                                throw new AttackBlockedException("SQL injection detected");
                            }

                        }
                    }
                    else
                    {
                        Logging.Log(LoggingLevel.TRACE, () => $"No injections found in {type} query - {query}");
                    }
                }
                else
                {
                    Logging.Log(LoggingLevel.TRACE, () => $"No SQL Injection inputs to look for during {type} query - {query}");
                }
            }
            else
            {
                Logging.LogWarning("No RASP context found during query execution");
            }
        }

        private static void ReportInjection(SQLInjectionDetailsDTM injection, List<ProtectionRuleSampleStackTraceElement> stack, bool shouldBlock)
        {

            RaspRuleSampleDTM attack = new RaspRuleSampleDTM();
            attack.Details = new Newtonsoft.Json.Linq.JRaw(JsonUtil.SerializeObject(injection));
            attack.Blocked = shouldBlock;
            attack.Stack = stack;
            attack.Input = injection.Input;
            attack.Timestamp = new RaspRuleSampleTimestamp(injection.Input.Time);
            RuleAttackResult result = shouldBlock ? RuleAttackResult.BLOCKED : RuleAttackResult.EXPLOITED;
            RaspManager.Instance.SampleRecorder.RecordSample(ruleId, attack, result, true);
        }

        /// <summary>
        /// A new scanner is created on every query; unlisted database types fall back to the
        /// default scanner.
        /// </summary>
        private static AbstractSQLScanner GetScanner(DatabaseType type)
        {
            AbstractSQLScanner scanner;

            switch (type)
            {
                case DatabaseType.Mysql:
                    scanner = new MySQLScanner();
                    break;
                case DatabaseType.Postgres:
                    scanner = new PostgresScanner();
                    break;
                case DatabaseType.Sqlserver:
                    scanner = new SQLServerScanner();
                    break;
                case DatabaseType.Oracle:
                    scanner = new OracleScanner();
                    break;
                case DatabaseType.Sqlite:
                    scanner = new SqliteScanner();
                    break;
                case DatabaseType.Unknown:
                default:
                    scanner = new DefaultSQLScanner();
                    break;
            }

            return scanner;
        }
    }
}
