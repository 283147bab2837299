/*
 * Flags a response whose Content-Security-Policy, as parsed by the instruction factory, fails a
 * two-stage safety test. A response with no CSP value yields nothing. An unsafe one yields a
 * single finding whose Data property holds the parsed instructions serialized to JSON. IsSafe
 * requires five non-source directives to be secure before AreSourcesSecure weighs the source
 * directives against default-src.
 */
using LanlaTra.Sensors.Model;
using System.Collections.Generic;
using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules.Csp;
using NLog;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class CspHeaderInsecureRule : DisableAwareRule, IHeaderRule
    {
        private readonly ICspInstructionFactory _cspInstructionFactory;

        private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("CspHeaderMissingRule");

        public string Name => "csp-header-insecure";

        public bool Enabled => IsEnabled;

        public CspHeaderInsecureRule(IConfiguration config, ICspInstructionFactory cspInstructionFactory) : base("csp-header-insecure", config)
        {
            _cspInstructionFactory = cspInstructionFactory;
        }

        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            if (!Enabled)
            {
                yield break;
            }

            // A null value ends evaluation with no finding, so a response lacking the header never
            // triggers this rule.
            var cspString = CspHeaderUtil.GetCspHeaderValue(response);
            if (cspString == null)
            {
                yield break;
            }

            var instructions = _cspInstructionFactory.Create(cspString);
            if (IsSafe(instructions))
            {
                yield break;
            }

            // The whole parsed instruction set is serialized, not only the directives that failed.
            var serializedValue = JsonUtil.SerializeObject(instructions);

            Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
            var finding = new FindingSensors(Name);
            finding.Properties.Add(FindingProperties.Data, serializedValue);
            yield return finding;
        }

        /// <summary>
        /// Any one of these five flags being false makes the policy unsafe, whatever the source
        /// directives say.
        /// </summary>
        private static bool IsSafe(CspInstruction instructions)
        {
            if (!instructions.FormActionSecure ||
                !instructions.FrameAncestorsSecure ||
                !instructions.PluginTypesSecure ||
                !instructions.ReflectedXssSecure ||
                !instructions.BaseUriSecure)
            {
                return false;
            }

            return AreSourcesSecure(instructions);
        }

        private static bool AreSourcesSecure(CspInstruction instructions)
        {
            // With an insecure default-src, all six source directives must be secure themselves or
            // the policy is unsafe.
            if (!instructions.DefaultSrcSecure)
            {
                if (!instructions.ConnectSrcSecure ||
                    !instructions.FrameSrcSecure ||
                    !instructions.MediaSrcSecure ||
                    !instructions.ObjectSrcSecure ||
                    !instructions.ScriptSrcSecure ||
                    !instructions.StyleSrcSecure)
                {
                    return false;
                }
            }

            // From here on, an insecure source directive is tolerated only when its value is null
            // or empty. Example: with default-src secure, a script-src that is insecure with an
            // empty value passes, while the same with a value of "x" fails.
            if (!instructions.FrameSrcSecure && !string.IsNullOrEmpty(instructions.FrameSrcValue))
            {
                return false;
            }

            if (!instructions.ConnectSrcSecure && !string.IsNullOrEmpty(instructions.ConnectSrcValue))
            {
                return false;
            }

            if (!instructions.MediaSrcSecure && !string.IsNullOrEmpty(instructions.MediaSrcValue))
            {
                return false;
            }

            if (!instructions.ObjectSrcSecure && !string.IsNullOrEmpty(instructions.ObjectSrcValue))
            {
                return false;
            }

            if (!instructions.ScriptSrcSecure && !string.IsNullOrEmpty(instructions.ScriptSrcValue))
            {
                return false;
            }

            if (!instructions.StyleSrcSecure && !string.IsNullOrEmpty(instructions.StyleSrcValue))
            {
                return false;
            }

            return true;
        }
    }
}
