/*
 * Translates protection rule and request input values between representations, and turns a numeric
 * score into an evaluation result. Rule id strings become one of two rule enums, a rule enum
 * becomes a metric name string, and a team server user input type becomes an agent library input
 * type. Every method is static and stateless, so calls can come in any order. Each mapping throws
 * ArgumentOutOfRangeException for any value it does not list rather than falling back to a
 * default.
 */
using System;
using Telrario.AgentLib;
using DalteNo.TeamServerMessages.ApplicationActivity;
using LanlaTra.Plugins.Rasp;

namespace LanlaTra.Product.Protect.AgentLib
{
    public static class AgentLibHelper
    {
        /// <summary>
        /// Accepts only five ids; any other string, null included, reaches the discard arm and
        /// throws.
        /// </summary>
        public static RuleType ConvertRuleType(string ruleId)
        {
            return ruleId switch
            {
                "cmd-injection" => RuleType.CmdInjection,
                "path-traversal" => RuleType.PathTraversal,
                "sql-injection" => RuleType.SqlInjection,
                "unsafe-file-upload" => RuleType.UnsafeFileUpload,
                "reflected-xss" => RuleType.ReflectedXss,
                _ => throw new ArgumentOutOfRangeException("ruleId", $"Unexpected Rule Id: {ruleId}")
            };
        }

        /// <summary>
        /// Accepts exactly the same five ids as ConvertRuleType but yields the RuleTypes enum, so a
        /// new id must be added to both switches before both converters recognise it.
        /// </summary>
        public static RuleTypes ConvertRuleTypes(string ruleId)
        {
            return ruleId switch
            {
                "cmd-injection" => RuleTypes.CmdInjection,
                "path-traversal" => RuleTypes.PathTraversal,
                "sql-injection" => RuleTypes.SqlInjection,
                "unsafe-file-upload" => RuleTypes.UnsafeFileUpload,
                "reflected-xss" => RuleTypes.ReflectedXss,
                _ => throw new ArgumentOutOfRangeException("ruleId", $"Unexpected Rule Id: {ruleId}")
            };
        }

        /// <summary>
        /// Covers ten rule members, more than the converters accept. For the five shared ones the
        /// name equals the original id, so "sql-injection" converted by ConvertRuleType and passed
        /// back here returns "sql-injection".
        /// </summary>
        public static string ConvertRuleTypeToMetricName(RuleType rule)
        {
            return rule switch
            {
                RuleType.UnsafeFileUpload => "unsafe-file-upload",
                RuleType.PathTraversal => "path-traversal",
                RuleType.SqlInjection => "sql-injection",
                RuleType.NosqlInjectionMongo => "no-sql-injection-mongo",
                RuleType.CmdInjection => "cmd-injection",
                RuleType.BotBlocker => "bot-blocker",
                RuleType.ReflectedXss => "reflected-xss",
                RuleType.SsjsInjection => "ssjs-injection",
                RuleType.MethodTampering => "method-tampering",
                RuleType.PrototypePollution => "prototype-pollution",
                _ => throw new ArgumentOutOfRangeException("rule", $"Unexpected RuleType: {rule}")
            };
        }

        public static InputType ConvertInputType(UserInputType inputType)
        {
            // MULTIPART_FIELD_NAME and MULTIPART_NAME both yield MultipartName, so this mapping
            // cannot be reversed for multipart names.
            return inputType switch
            {
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.COOKIE_NAME => global::Telrario.AgentLib.InputType.CookieName,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.COOKIE_VALUE => global::Telrario.AgentLib.InputType.CookieValue,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.HEADER => global::Telrario.AgentLib.InputType.HeaderValue,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.PARAMETER_NAME => global::Telrario.AgentLib.InputType.ParameterKey,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.PARAMETER_VALUE => global::Telrario.AgentLib.InputType.ParameterValue,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.URI => global::Telrario.AgentLib.InputType.UriPath,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.JSON_VALUE => global::Telrario.AgentLib.InputType.JsonValue,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.MULTIPART_FIELD_NAME => global::Telrario.AgentLib.InputType.MultipartName,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.MULTIPART_NAME => global::Telrario.AgentLib.InputType.MultipartName,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.XML_VALUE => global::Telrario.AgentLib.InputType.XmlValue,
                global::DalteNo.TeamServerMessages.ApplicationActivity.UserInputType.METHOD => global::Telrario.AgentLib.InputType.Method,
                _ => throw new ArgumentOutOfRangeException("inputType", $"Unexpected User Input Type: {inputType}")
            };
        }

        /// <summary>
        /// Thresholds are tested in order, and each later return relies on the earlier tests having
        /// failed.
        /// </summary>
        public static EvaluationResult DecodeResult(double score)
        {
            // The negated comparison also catches NaN, because NaN > 0 is false; zero and negative
            // scores land here as well.
            if (!(score > 0)) return EvaluationResult.DONT_CARE;
            // Reached only for scores above zero, so 5 gives HANDLED_BY_RULE.
            if (score < 10) return EvaluationResult.HANDLED_BY_RULE;
            // Scores of 90 and above, including positive infinity, count as matched.
            if (score >= 90) return EvaluationResult.MATCHED_ATTACK_SIGNATURE;
            // Only scores from 10 up to but not including 90 remain, so 50 gives WORTH_WATCHING.
            return EvaluationResult.WORTH_WATCHING;
        }
    }
}
