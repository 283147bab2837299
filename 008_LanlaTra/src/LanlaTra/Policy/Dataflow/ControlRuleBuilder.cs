/*
 * Turns user-specified validators and sanitizers from TeamServer into ControlRule objects. Both
 * public creators run the same chain. They reject a null or empty API string, take source
 * parameter pointers from the parameters marked with '*', and strip the markers to get a
 * signature. They then check the parsed signature and turn the configured rule names into tags.
 * Any failed step returns null, and every step after the null-input check logs a warning first, so
 * callers must treat null as "control not usable".
 */
using DalteNo.Logs;
using DalteNo.Policy;
using DalteNo.TeamServerMessages.ServerStartup;
using System;
using System.Collections.Generic;
using System.Linq;
using Validator = DalteNo.TeamServerMessages.ServerStartup.Validator;

namespace LanlaTra.Policy.Dataflow
{
	public class ControlRuleBuilder : IControlRuleBuilder
	{
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger(nameof(ControlRuleBuilder));

		private const string SanitizerPrefix = "custom-encoded-";
		private const string ValidatorPrefix = "custom-validated-";
		private static readonly int[] _emptyIntArray = new int[0];
		/// <summary>
		/// Fallback tag lists for a control that names no rules; the same array instance is
		/// returned to every caller.
		/// </summary>
		private static readonly string[] _allRuleSanitizer = { "custom-encoded" };
		private static readonly string[] _allRuleValidator = { "custom-validated" };

		/// <summary>
		/// A validator's target is the parameter at the first starred position, not the return
		/// value: with 'M(a, b*, c*)' the sources are P1 and P2 and the target is P1.
		/// </summary>
		public ControlRule CreateValidatorFromTeamServer(Validator validator)
		{
			if (validator == null)
				return null;

			var api = validator.Api;
			Logger.Debug(() => $"Processing user-specified validator with API '{api}'.");
			if (string.IsNullOrEmpty(api))
			{
				Logger.Warn("User-specified validator has a null or empty API. Validator will not be used.");
				return null;
			}

			var sources = CreateSourcesForApi(api);
			if (sources == null)
				return null;

			var target = new DataPointer("target", DataPointerType.Parameter, sources[0].ParameterIndex);

			var signature = CreateSignatureFromApi(api);
			if (string.IsNullOrEmpty(signature))
				return null;

			var ruleDetails = new CommonRuleDetails(signature, true, string.Empty, false, false, null, null);
			if (!IsSignatureValid(ruleDetails.SigInfo, api))
				return null;

			var tags = CreateTags(validator.Rules, ControlType.Validator);

			Logger.Debug(() => $"Successfully created validator for API '{api}'.");
			return new ControlRule("validator", ruleDetails, tags, target, sources, TagCommand.CONTROL_VALIDATOR, new StackDenylist());
		}

		/// <summary>
		/// Unlike a validator, a sanitizer's target is the return value, while the starred
		/// parameters remain the sources.
		/// </summary>
		public ControlRule CreateSanitizerFromTeamServer(Sanitizer sanitizer)
		{
			if (sanitizer == null)
				return null;

			var api = sanitizer.Api;
			Logger.Debug(() => $"Processing user-specified sanitizer with API '{api}'.");
			if (string.IsNullOrEmpty(api))
			{
				Logger.Warn("User-specified sanitizer has a null or empty API. Sanitizer will not be used.");
				return null;
			}

			var sources = CreateSourcesForApi(api);
			if (sources == null)
				return null;

			var signature = CreateSignatureFromApi(api);
			if (string.IsNullOrEmpty(signature))
				return null;

			var ruleDetails = new CommonRuleDetails(signature, true, string.Empty, false, false, null, null);
			if (!IsSignatureValid(ruleDetails.SigInfo, api))
				return null;

			var tags = CreateTags(sanitizer.Rules, ControlType.Sanitizer);

			Logger.Debug(() => $"Successfully created sanitizer for API '{api}'.");
			return new ControlRule("sanitizer", ruleDetails, tags, new DataPointer("target", DataPointerType.Return), sources, TagCommand.CONTROL_SANITIZER, new StackDenylist());
		}

		/// <summary>
		/// Wraps each starred parameter index in a "source" parameter pointer, in the order found.
		/// It returns null instead of an empty array, so both creators can stop on one check.
		/// </summary>
		private static DataPointer[] CreateSourcesForApi(string api)
		{
			var paramIndexes = GetParameterIndexesFromApi(api);
			if (paramIndexes.Length == 0)
				return null;

			var sources = new List<DataPointer>();
			for (var i = 0; i < paramIndexes.Length; i++)
				sources.Add(new DataPointer("source", DataPointerType.Parameter, paramIndexes[i]));

			return sources.ToArray();
		}

		/// <summary>
		/// Reads the text between the first '(' and the first ')', splits it on commas, trims each
		/// entry and records the position of every entry ending in '*'. For 'A.B.M(x*, y, z *)'
		/// this gives indexes 0 and 2. Every rejection logs a warning and returns the shared empty
		/// array.
		/// </summary>
		private static int[] GetParameterIndexesFromApi(string api)
		{
			int[] retValue;
			try
			{
				var paramStart = api.IndexOf("(", StringComparison.Ordinal);
				if (paramStart < 0)
				{
					Logger.Warn($"Failed to find '(' opening parentheses in API '{api}'. User-specified security control will not be used.");
					return _emptyIntArray;
				}

				var paramStop = api.IndexOf(")", StringComparison.Ordinal);
				if (paramStop < 0)
				{
					Logger.Warn($"Failed to find ')' closing parentheses in API '{api}'. User-specified security control will not be used.");
					return _emptyIntArray;
				}

				if (paramStart > paramStop)
				{
					Logger.Warn($"Starting parentheses found after closing parentheses in API '{api}'. User-specified security control will not be used.");
					return _emptyIntArray;
				}

				var paramString = api.Substring(paramStart + 1, paramStop - paramStart - 1);
				var parameters = paramString.Split(',').Select(p => p.Trim()).ToList();
				if (parameters.Count == 0)
				{
					Logger.Warn($"Failed to find parameters in API '{api}'. User-specified security control will not be used.");
					return _emptyIntArray;
				}

				var paramIndexes = new List<int>();
				for (var i = 0; i < parameters.Count; i++)
				{
					var param = parameters[i];
					if (param.EndsWith("*"))
						paramIndexes.Add(i);
				}

				if (paramIndexes.Count == 0)
				{
					Logger.Warn($"Did not identify source parameters in API '{api}'. At least one parameter should be followed by '*' to indicate parameter to be validated/sanitized. User-specified security control will not be used.");
					return _emptyIntArray;
				}

				retValue = paramIndexes.ToArray();
			}
			catch (Exception ex)
			{
				// Any unexpected parsing error becomes a warning and is treated as "no sources",
				// so the caller rejects the control rather than failing.
				Logger.Warn("Error parsing source parameters in security control API '" + api + "'. Error:" + ex.Message);
				retValue = _emptyIntArray;
			}
			return retValue;
		}

		/// <summary>
		/// Removing every '*' turns the marked API back into a plain signature, e.g. 'A.B.M(x*, y)'
		/// becomes 'A.B.M(x, y)'. An empty result is still returned, and the caller checks it.
		/// </summary>
		private static string CreateSignatureFromApi(string api)
		{
			var signature = api.Replace("*", string.Empty);
			if (string.IsNullOrEmpty(signature))
				Logger.Warn($"User-specified security control with api: {api} resulted in a null or empty method signature. Security control will not be used.");
			return signature;
		}

		/// <summary>
		/// Requires the SigInfo built by CommonRuleDetails to have a class type, return type,
		/// method name and at least one parameter type. They are checked in that order, with a
		/// warning naming the first part that is missing.
		/// </summary>
		private bool IsSignatureValid(MethodSignatureInfo sig, string api)
		{
			if (sig == null)
				return false;

			if (string.IsNullOrEmpty(sig.ClassType))
			{
				Logger.Warn($"Failed to identify class type for API {api}. User-specified security control will not be used.");
				return false;
			}

			if (string.IsNullOrEmpty(sig.ReturnType))
			{
				Logger.Warn($"Failed to identify return type for API {api}. User-specified security control will not be used.");
				return false;
			}

			if (string.IsNullOrEmpty(sig.MethodName))
			{
				Logger.Warn($"Failed to identify method name for API {api}. User-specified security control will not be used.");
				return false;
			}

			if (sig.ParameterTypes.Length == 0)
			{
				Logger.Warn($"Failed to identify parameters for API {api}. User-specified security control will not be used.");
				return false;
			}

			return true;
		}

		/// <summary>
		/// With no rule names, the control gets the single general tag for its type. Otherwise each
		/// name gets the type's prefix, so rule 'sql' becomes 'custom-validated-sql' for a
		/// validator and 'custom-encoded-sql' for a sanitizer.
		/// </summary>
		private string[] CreateTags(List<string> ruleNames, ControlType controlType)
		{
			if (ruleNames == null || ruleNames.Count == 0)
			{
				if (controlType == ControlType.Validator)
					return _allRuleValidator;
				if (controlType == ControlType.Sanitizer)
					return _allRuleSanitizer;
				throw new ArgumentOutOfRangeException(nameof(controlType), "Did not recognize control type.");
			}
			var tags = new List<string>();
			foreach (var ruleName in ruleNames)
			{
				if (controlType == ControlType.Validator)
					tags.Add(ValidatorPrefix + ruleName);
				else if (controlType == ControlType.Sanitizer)
					tags.Add(SanitizerPrefix + ruleName);
			}
			return tags.ToArray();
		}

		private enum ControlType
		{
			Sanitizer,
			Validator
		}
	}
}
