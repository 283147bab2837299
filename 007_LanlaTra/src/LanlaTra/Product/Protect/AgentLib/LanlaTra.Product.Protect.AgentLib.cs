/*
 * Converts between rule id strings, the agent's rule and input enums, metric names and numeric
 * scores. Rule ids become RuleType or RuleTypes values, a RuleType becomes a metric name, a
 * UserInputType becomes an InputType, and a score becomes an EvaluationResult bucket. Each method
 * keeps no state, so no call order applies, and each throws ArgumentOutOfRangeException outside
 * its fixed set.
 */
using System;
using Telrario.AgentLib;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Product.Protect.AgentLib {
    public static class AgentLibHelper {
        public static RuleType ConvertRuleType(string ruleId) {
            // The check is exact and case-sensitive, so "SQL-Injection", an empty string or null
            // all throw here.
            if ((!(ruleId == "cmd-injection") && !(ruleId == "path-traversal") && !(ruleId == "sql-injection") && !(ruleId == "unsafe-file-upload")) && !(ruleId == "reflected-xss")) {
                throw new ArgumentOutOfRangeException("ruleId", "Unexpected Rule Id: " + ruleId);
            }
            // The final fallback to ReflectedXss is correct only because the guard above has
            // already rejected every other id.
            return ruleId == "cmd-injection" ? RuleType.CmdInjection : (ruleId == "path-traversal" ? RuleType.PathTraversal : (ruleId == "sql-injection" ? RuleType.SqlInjection : (ruleId == "unsafe-file-upload" ? RuleType.UnsafeFileUpload : RuleType.ReflectedXss)));
        }

        public static RuleTypes ConvertRuleTypes(string ruleId) {
            // This accepts the same five ids as ConvertRuleType but yields RuleTypes, so the two
            // lists must change together.
            if ((!(ruleId == "cmd-injection") && !(ruleId == "path-traversal") && !(ruleId == "sql-injection") && !(ruleId == "unsafe-file-upload")) && !(ruleId == "reflected-xss")) {
                throw new ArgumentOutOfRangeException("ruleId", "Unexpected Rule Id: " + ruleId);
            }
            return ruleId == "cmd-injection" ? RuleTypes.CmdInjection : (ruleId == "path-traversal" ? RuleTypes.PathTraversal : (ruleId == "sql-injection" ? RuleTypes.SqlInjection : (ruleId == "unsafe-file-upload" ? RuleTypes.UnsafeFileUpload : RuleTypes.ReflectedXss)));
        }

        /// <summary>
        /// This covers ten RuleType members, more than the five ConvertRuleType produces. For those
        /// five, the returned name equals the original rule id, so a round trip gives back the
        /// input.
        /// </summary>
        public static string ConvertRuleTypeToMetricName(RuleType rule) {
            switch (rule) {
            case RuleType.CmdInjection:
                return "cmd-injection";
            case RuleType.PathTraversal:
                return "path-traversal";
            case RuleType.SqlInjection:
                return "sql-injection";
            case RuleType.ReflectedXss:
                return "reflected-xss";
            case RuleType.NosqlInjectionMongo:
                // This spelling differs from the enum name by the hyphen in "no-sql".
                return "no-sql-injection-mongo";
            case RuleType.BotBlocker:
                return "bot-blocker";
            case RuleType.SsjsInjection:
                return "ssjs-injection";
            case RuleType.UnsafeFileUpload:
                return "unsafe-file-upload";
            case RuleType.MethodTampering:
                return "method-tampering";
            case RuleType.PrototypePollution:
                return "prototype-pollution";
            default:
                throw new ArgumentOutOfRangeException(nameof (rule), string.Format("Unexpected RuleType: {0}", (object) rule));
            }
        }

        public static InputType ConvertInputType(UserInputType inputType) {
            switch (inputType) {
            case UserInputType.COOKIE_NAME:
                return InputType.CookieName;
            case UserInputType.COOKIE_VALUE:
                return InputType.CookieValue;
            case UserInputType.HEADER:
                return InputType.HeaderValue;
            case UserInputType.PARAMETER_NAME:
                return InputType.ParameterKey;
            case UserInputType.PARAMETER_VALUE:
                return InputType.ParameterValue;
            case UserInputType.URI:
                return InputType.UriPath;
            case UserInputType.JSON_VALUE:
                return InputType.JsonValue;
            case UserInputType.MULTIPART_NAME:
                return InputType.MultipartName;
            // MULTIPART_NAME and MULTIPART_FIELD_NAME both map to MultipartName, so the two cannot
            // be told apart afterwards.
            case UserInputType.MULTIPART_FIELD_NAME:
                return InputType.MultipartName;
            case UserInputType.XML_VALUE:
                return InputType.XmlValue;
            case UserInputType.METHOD:
                return InputType.Method;
            default:
                throw new ArgumentOutOfRangeException(nameof (inputType), string.Format("Unexpected User Input Type: {0}", (object) inputType));
            }
        }

        public static EvaluationResult DecodeResult(double score) {
            if (score == 0.0)
                return EvaluationResult.DONT_CARE;
            // Negative scores and NaN fail the greater-than test and also return DONT_CARE.
            if (!(score > 0.0))
                return EvaluationResult.DONT_CARE;
            // Scores strictly between 0 and 10 count as handled. For example, 9.99 gives
            // HANDLED_BY_RULE, while 10 gives WORTH_WATCHING.
            if (score < 10.0)
                return EvaluationResult.HANDLED_BY_RULE;
            // Scores from 10 up to but not including 90 give WORTH_WATCHING. Exactly 90 or more
            // gives MATCHED_ATTACK_SIGNATURE.
            return score >= 90.0 ? EvaluationResult.MATCHED_ATTACK_SIGNATURE : EvaluationResult.WORTH_WATCHING;
        }
    }
}
