/*
 * Wraps the URL, input and code exclusion processors and guards every query behind Initialize.
 * Initialize builds all three processors from the settings, passing null lists when the settings
 * are null, and then sets _initialized. Until then every Has… and Is… method returns false without
 * touching a processor. Calling Initialize again replaces all three processors with ones built
 * from the new settings.
 */
using DalteNo.Logs;
using DalteNo.TeamServerMessages;
using System.Collections.Generic;

namespace LanlaTra.Exclusions
{
	public class ExclusionManager : IExclusionManager
	{
		private UrlExclusionProcessor _urlExclusionProcessor;

		private InputExclusionProcessor _inputExclusionProcessor;

		private CodeExclusionProcessor _codeExclusionProcessor;

		/// <summary>
		/// Set last in Initialize, after all three processors exist. The guards below depend on it
		/// being false while any processor is still null.
		/// </summary>
		private bool _initialized;

		public void Initialize(AppExclusionSettings exclusions)
		{
			// Null settings are treated like settings with no exclusions of any kind.
			_urlExclusionProcessor = new UrlExclusionProcessor((exclusions != null) ? exclusions.UrlExclusions : null);
			_inputExclusionProcessor = new InputExclusionProcessor((exclusions != null) ? exclusions.InputExclusions : null);
			_codeExclusionProcessor = new CodeExclusionProcessor((exclusions != null) ? exclusions.CodeExclusions : null);
			_initialized = true;
		}

		public bool HasQuerystringExclusions(ExclusionMode mode)
		{
			return _initialized && _inputExclusionProcessor.HasQuerystringExclusions(mode);
		}

		public bool HasCookieExclusions(ExclusionMode mode)
		{
			return _initialized && _inputExclusionProcessor.HasCookieExclusions(mode);
		}

		public bool HasParameterExclusions(ExclusionMode mode)
		{
			return _initialized && _inputExclusionProcessor.HasParameterExclusions(mode);
		}

		public bool HasHeaderExclusions(ExclusionMode mode)
		{
			return _initialized && _inputExclusionProcessor.HasHeaderExclusions(mode);
		}

		public bool HasBodyExclusions(ExclusionMode mode)
		{
			return _initialized && _inputExclusionProcessor.HasBodyExclusions(mode);
		}

		public bool HasUrlExclusionsForAllRules(ExclusionMode mode)
		{
			return _initialized && _urlExclusionProcessor.HasExclusionsForAllRules(mode);
		}

		public bool HasCodeExclusions(ExclusionMode mode)
		{
			return _initialized && _codeExclusionProcessor.HasExclusions(mode);
		}

		public bool IsDisabledByUrl(ExclusionMode mode, string ruleId, string uri)
		{
			return _initialized && _urlExclusionProcessor.IsExcludedByUrl(mode, ruleId, uri);
		}

		public bool IsQuerystringExclusion(ExclusionMode mode, string ruleId, string uri)
		{
			return _initialized && _inputExclusionProcessor.IsQueryStringExclusion(mode, ruleId, uri);
		}

		public bool IsBodyExclusion(ExclusionMode mode, string ruleId, string uri)
		{
			return _initialized && _inputExclusionProcessor.IsBodyExclusion(mode, ruleId, uri);
		}

		public bool IsInputExclusion(ExclusionMode mode, string ruleId, string uri, ExclusionInputType inputType, string inputName)
		{
			// A null or empty inputName is only logged, and the check still goes on to the input
			// processor. The warning is written even before Initialize, because the guard comes
			// after it.
			bool flag = string.IsNullOrEmpty(inputName);
			if (flag)
			{
				Logging.LogWarning($"Checking for null inputName for {inputType} ");
			}
			return _initialized && _inputExclusionProcessor.IsInputExclusion(mode, ruleId, uri, inputType, inputName);
		}

		public bool IsCodeExclusion(ExclusionMode mode, string ruleId, List<ProtectionRuleSampleStackTraceElement> stack)
		{
			// Before initialization there are no exclusions, so nothing is excluded.
			if (!_initialized)
			{
				return false;
			}
			return _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
		}

		public bool IsCodeExclusion(ExclusionMode mode, string ruleId, string[] stack)
		{
			if (!_initialized)
			{
				return false;
			}
			return _codeExclusionProcessor.IsCodeExclusion(mode, ruleId, stack);
		}
	}
}
