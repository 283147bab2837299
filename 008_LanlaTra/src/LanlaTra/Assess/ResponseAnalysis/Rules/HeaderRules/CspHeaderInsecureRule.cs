/*
 * Reports a csp-header-insecure finding when a response carries a Content-Security-Policy value
 * that fails the safety checks. Evaluate runs only while the configuration-backed base class
 * reports the rule enabled. It reads the header value through CspHeaderUtil and has the injected
 * factory turn it into a CspInstruction. IsSafe first requires the form-action, frame-ancestors,
 * plugin-types, reflected-XSS and base-uri flags to be secure, then hands over to AreSourcesSecure
 * for the source directives. An unsafe result yields one finding whose data property holds the
 * serialized instructions.
 */
using System.Collections.Generic;

using DalteNo.Configurations;
using DalteNo.Logs;
using DalteNo.Serialization;
using LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules.Csp;
using LanlaTra.Model;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;

using NLog;
using NLog.Fluent;

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public class CspHeaderInsecureRule: DisableAwareRule, IHeaderRule
    {
        public string Name => "csp-header-insecure";

        public bool Enabled => IsEnabled;

        private readonly ICspInstructionFactory _cspInstructionFactory;

        public CspHeaderInsecureRule(IConfiguration config, ICspInstructionFactory cspInstructionFactory) : base("csp-header-insecure", config)
        {
            _cspInstructionFactory = cspInstructionFactory;
        }

        /// <summary>
        /// As an iterator, the body runs only when the caller enumerates the result, and it yields
        /// at most one finding.
        /// </summary>
        public IEnumerable<FindingSensors> Evaluate(ResponseDefinition response)
        {
            if (Enabled)
            {
                var cspHeaderValue = CspHeaderUtil.GetCspHeaderValue(response);

                // A response with no CSP value yields nothing from this rule; only null stops the
                // check, so an empty string still goes to the factory.
                if (cspHeaderValue != null)
                {
                    var instructions = _cspInstructionFactory.Create(cspHeaderValue);

                    if (!IsSafe(instructions))
                    {
                        Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
                        var finding = new FindingSensors(Name);
                        // The whole parsed instruction set is stored as JSON under "data", so the
                        // finding shows the state of every directive and not just that one failed.
                        finding.Properties.Add("data", JsonUtil.SerializeObject(instructions));
                        yield return finding;
                    }
                }
            }
        }

        private static bool IsSafe(CspInstruction instructions)
        {
            //Mitigate clickjacking -> (https://developer.mozilla.org/en-US/docs/Web/Security/CSP/CSP_policy_directives#frame-ancestors)
            //If form-action is insecure, finding is reported
            //If frame-ancestors is insecure, finding is reported
            //If plugin-types is insecure, finding is reported
            //If ReflectedXSSBufferFlowState is insecure, finding is reported

            //Mitigate code injection, script sources are trusted -> (https://www.w3.org/TR/CSP2/#script-src)
            //If base-uri is insecure, finding is reported
            //Otherwise the source directives decide
            if (instructions.FormActionSecure && instructions.FrameAncestorsSecure && instructions.PluginTypesSecure 
                && instructions.ReflectedXssSecure && instructions.BaseUriSecure)
            {
                return AreSourcesSecure(instructions);   
            }

            return false;
        }

        private static bool AreSourcesSecure(CspInstruction instructions)
        {
            //If default-src is insecure, all of the frame-src, connect-src, media-src, object-src, script-src,
            //and style-src directives must be secure.
            //Otherwise, each of those directives must be secure or absent.

            if (!instructions.DefaultSrcSecure)
            {
                // Without a secure default-src, absence gives no pass: every one of these six
                // flags must be secure, whether or not the directive appears in the header.
                if (!instructions.ConnectSrcSecure 
                    || !instructions.FrameSrcSecure
                    || !instructions.MediaSrcSecure
                    || !instructions.ObjectSrcSecure
                    || !instructions.ScriptSrcSecure
                    || !instructions.StyleSrcSecure)
                {
                    return false;
                }

                return true;
            }

            // With a secure default-src, each directive passes if it is flagged secure or its
            // value is null or empty. For example, ScriptSrcSecure false with an empty
            // ScriptSrcValue still passes, but the same flag with a non-empty value falls through
            // to false.
            if (instructions.FrameSrcSecure || string.IsNullOrEmpty(instructions.FrameSrcValue))
            {
                if (instructions.ConnectSrcSecure || string.IsNullOrEmpty(instructions.ConnectSrcValue))
                {
                    if (instructions.MediaSrcSecure || string.IsNullOrEmpty(instructions.MediaSrcValue))
                    {
                        if (instructions.ObjectSrcSecure || string.IsNullOrEmpty(instructions.ObjectSrcValue))
                        {
                            if (instructions.ScriptSrcSecure || string.IsNullOrEmpty(instructions.ScriptSrcValue))
                            {
                                if (instructions.StyleSrcSecure || string.IsNullOrEmpty(instructions.StyleSrcValue))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        private static readonly ILogger Logger = NLogManager.CreateLogger("CspHeaderMissingRule");
    }
}
