/*
 * Flags a response whose CSP header is present but judged insecure. The header value is parsed by
 * the instruction factory. IsSafe then requires every non-source directive to be secure and the
 * source directives to pass AreSourcesSecure. When the header fails, one finding is yielded with
 * the serialized instruction in its "data" property. A missing header yields nothing, because
 * CspHeaderMissingRule covers that case.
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

namespace LanlaTra.Assess.ResponseAnalysis.Rules.HeaderRules
{
	/// <summary>
	/// This rule examines responses for a CSP header that has insecure instruction
	/// </summary>
	public class CspHeaderInsecureRule : DisableAwareRule, IHeaderRule
	{
		private static readonly ILogger Logger = NLogManager.CreateLogger("CspHeaderMissingRule");

		private readonly ICspInstructionFactory _cspInstructionFactory;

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

			var header = CspHeaderUtil.GetCspHeaderValue(response);

			// Skip CSP detect if header is not present
			if (header == null)
			{
				yield break;
			}

			var instruction = _cspInstructionFactory.Create(header);
			if (IsSafe(instruction))
			{
				yield break;
			}

			Logger.Debug(() => $"SensorFinding [{Name}] found for: {response.RequestUrl}");
			var finding = new FindingSensors(Name, response.ServerPath, response.ApplicationPath);
			// The whole parsed instruction, secure flags and values, is sent as JSON so the
			// finding shows which directives failed.
			var encodedInstructions = JsonUtil.SerializeObject(instruction);
			finding.Properties.Add("data", encodedInstructions);
			yield return finding;
		}

		/// <summary>
		/// Every flag must be true; one insecure directive, such as base-uri, makes the header
		/// insecure.
		/// </summary>
		private static bool IsSafe(CspInstruction instructions)
		{
			return instructions.FormActionSecure && instructions.FrameAncestorsSecure && instructions.PluginTypesSecure && instructions.ReflectedXssSecure && instructions.BaseUriSecure && AreSourcesSecure(instructions);
		}

		private static bool AreSourcesSecure(CspInstruction instructions)
		{
			// With a secure default-src, a source directive fails only if it is insecure and also
			// has a value. For example, an insecure script-src with an empty value passes because
			// it falls back to default-src, while an insecure script-src with a value returns
			// false.
			if (instructions.DefaultSrcSecure)
			{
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
			}
			// When default-src not secure then they all need to be secure
			else if (!instructions.ConnectSrcSecure || !instructions.FrameSrcSecure || !instructions.MediaSrcSecure || !instructions.ObjectSrcSecure || !instructions.ScriptSrcSecure || !instructions.StyleSrcSecure)
			{
				return false;
			}

			return true;
		}
	}
}
