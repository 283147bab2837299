using System.Collections.Generic;
using DalteNo.Logs;
using DalteNo.SensorsMessages;
using DalteNo.Utilities;
using LanlaTra.Assess.ResponseAnalysis.Instructions;
using LanlaTra.Model.Trace;
using LanlaTra.Sensors.Utilities;


namespace LanlaTra.Assess.ResponseAnalysis.Rules
{
	/// <summary>
	/// Find any CSP headers that are insecure in some way.  We can do this since we are
	/// Are in the same process space as end-user application.  We want to be performant
	/// with our code, but relax this if we need to call external sensors APIs.
	/// </summary>
	public static class CspHeaderInsecureWatcher
	{
		private const int NOT_FOUND_INDEX = -1;
		private const char SEMI_COLON = ';';
		private const string ASTERISK = "*";
		private const string UNSAFE_INLINE = "unsafe-inline";
		private const string UNSAFE_EVAL = "unsafe-eval";

		/// <summary>
		/// Checks CSP for best practice configuration instructions.
		/// </summary>
		/// <param name="response">Is the abstraction of the current response.</param>
		/// <param name="findings">Receives the findings if any are found.</param>
		public static void CheckResponse(ResponseDefinition response, List<FindingSensors> findings)
		{
			if (response.ResponseHeaders == null || response.ResponseHeaders.Count == 0)
			{
				return;
			}

			// Get CSP header value
			string cspValue = CspHeaderUtil.GetCspHeaderValue(response);
			// Only a present header is judged here; an absent header is reported by
			// CspHeaderMissingWatcher.
			if (cspValue != null)
			{
				CspInstruction instructions = ProcessContent(cspValue);
				if (!IsSafe(instructions))
				{
					Logging.LogDebug(() => "SensorFinding [csp-header-insecure] found for: " + response.RequestUrl);

					// Build the Finding Information
					FindingSensors cspFinding = ResponseAnalyzer.CreateFinding("csp-header-insecure", response);
					// The full per-directive breakdown goes into the finding, so each directive's
					// value and verdict can be reported.
					string jsonData = JsonUtil.SerializeObject(instructions);
					cspFinding.Properties.Add("data", jsonData);

					// Add the finding
					findings.Add(cspFinding);
				}
			}
		}

		/// <summary>
		/// This routine looks at each setting of the CSP content value and
		/// determines whether it is set and secure.
		/// </summary>
		/// <param name="content">Is the CSP Header value.</param>
		/// <returns>The instructions holding each setting's value and whether it is secure.</returns>
		private static CspInstruction ProcessContent(string content)
		{
			// Upper and Lower Count does not matter, so convert all to lower case.
			CspInstruction instruction = new CspInstruction();

			// Take all content to lower case for comparison.
			string cspContent = content.ToLower();

			string cspSetting;
			// Computed once over the whole header: when no "*" appears anywhere, every directive's
			// wildcard test passes without checking that directive's own value.
			bool isSubstarSafe = IsContentSecure(cspContent);

			// Attempt to match each rule to determine if set and secure. If even a single rule indicates
			// that we are unsafe, the header is marked unsafe.

			if (!instruction.BaseUriSecure)
			{
				// ProcessSetting returns null when the directive is absent, so a missing directive
				// is never marked secure.
				cspSetting = ProcessSetting(CspInstruction.BASE_URI, cspContent);
				instruction.BaseUriSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.BaseUriValue = cspSetting;
			}

			// The Secure flags all start false on a new instruction, so each of these guards
			// always runs; the order of the blocks does not matter.
			if (!instruction.DefaultSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.DEFAULT_SRC, cspContent);
				instruction.DefaultSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.DefaultSrcValue = cspSetting;
			}

			if (!instruction.ConnectSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.CONNECT_SRC, cspContent);
				instruction.ConnectSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.ConnectSrcValue = cspSetting;
			}

			if (!instruction.FrameSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.FRAME_SRC, cspContent);
				instruction.FrameSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.FrameSrcValue = cspSetting;
			}

			if (!instruction.MediaSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.MEDIA_SRC, cspContent);
				instruction.MediaSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.MediaSrcValue = cspSetting;
			}

			if (!instruction.ObjectSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.OBJECT_SRC, cspContent);
				instruction.ObjectSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.ObjectSrcValue = cspSetting;
			}

			if (!instruction.ScriptSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.SCRIPT_SRC, cspContent);
				// Script and style sources must also avoid 'unsafe-inline' and 'unsafe-eval', on
				// top of the wildcard test.
				instruction.ScriptSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting)) && IsContentSafe(cspSetting);
				instruction.ScriptSrcValue = cspSetting;
			}

			if (!instruction.StyleSrcSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.STYLE_SRC, cspContent);
				instruction.StyleSrcSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting)) && IsContentSafe(cspSetting);
				instruction.StyleSrcValue = cspSetting;
			}

			if (!instruction.FormActionSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.FORM_ACTION, cspContent);
				instruction.FormActionSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.FormActionValue = cspSetting;
			}

			if (!instruction.FrameAncestorsSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.FRAME_ANCESTORS, cspContent);
				instruction.FrameAncestorsSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting));
				instruction.FrameAncestorsValue = cspSetting;
			}

			if (!instruction.PluginTypesSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.PLUGIN_TYPES, cspContent);
				// Plugin types must also avoid 'unsafe-inline' and 'unsafe-eval', on top of the
				// wildcard test.
				instruction.PluginTypesSecure = !string.IsNullOrEmpty(cspSetting) && (isSubstarSafe || IsContentSecure(cspSetting)) && IsContentSafe(cspSetting);
				instruction.PluginTypesValue = cspSetting;
			}

			// Reflected XSS in CSP is not available in all browsers
			if (!instruction.ReflectedXssSecure)
			{
				cspSetting = ProcessSetting(CspInstruction.REFLECTED_XSS, cspContent);
				// Only an exact value of "1" counts; "1; mode" or an absent directive are
				// insecure, so the header fails whenever reflected-xss is missing.
				instruction.ReflectedXssSecure = "1".Equals(cspSetting);
				instruction.ReflectedXssValue = cspSetting;
			}

			return instruction;
		}

		/// <summary>
		/// This routine determines if the setting exists and then
		/// extracts the value from the setting.
		/// </summary>
		/// <param name="setting">Is a CSP setting to attempt to find, i.e. base-uri, default-src, etc.</param>
		/// <param name="content">Is the CSP Header value being extracted.</param>
		/// <returns></returns>
		private static string ProcessSetting(string setting, string content)
		{
			// Determine the index of the CSP modifier within the CSP
			// header and if found, then extract out the setting.
			int settingIndex = IndexOfDirective(content, setting);
			// Null means the directive was not found at all; an empty string means it was found
			// with nothing after it.
			string settingValue = null;

			if (settingIndex != NOT_FOUND_INDEX)
			{
				// Get to the beginning of the settings value past the " " seperator.
				settingIndex = System.Math.Min(settingIndex + setting.Length + 1, content.Length);
				// Searching from the value start, not from the directive start, keeps the name
				// itself out of the value.
				int semiIndex = content.IndexOf(SEMI_COLON, settingIndex);
				if (semiIndex == NOT_FOUND_INDEX)
				{
					// If a semi-colon is not found, then extract the remaining
					// portion of the CSP content past the setting as a value.
					settingValue = content.Substring(settingIndex);
				}
				else
				{
					// If a semi-colon is found, then extract the difference between
					// the settings starting location and the length with the semi-colon.
					settingValue = content.Substring(settingIndex, semiIndex - settingIndex);
				}
			}

			return settingValue;
		}

		private static int IndexOfDirective(string content, string settingName)
		{
			int index = content.IndexOf(settingName, System.StringComparison.Ordinal);
			while (index != -1)
			{
				int end = index + settingName.Length;
				bool startOk = index == 0 || content[index - 1] == ';' || char.IsWhiteSpace(content[index - 1]);
				bool endOk = end == content.Length || content[end] == ';' || char.IsWhiteSpace(content[end]);
				if (startOk && endOk)
				{
					return index;
				}

				index = content.IndexOf(settingName, index + 1, System.StringComparison.Ordinal);
			}

			return -1;
		}

		/// <summary>
		/// Every listed check must pass; one insecure or missing directive makes the whole header
		/// insecure.
		/// </summary>
		private static bool IsSafe(CspInstruction instructions)
		{
			return
				instructions.FormActionSecure &&
				instructions.FrameAncestorsSecure &&
				instructions.PluginTypesSecure &&
				instructions.ReflectedXssSecure &&
				instructions.BaseUriSecure &&
				AreSourcesSecure(instructions);
		}

		private static bool IsContentSecure(string value)
		{
			return !value.Contains(ASTERISK); // CSP does not support regex for security constant is enough
		}

		private static bool IsContentSafe(string value)
		{
			// Substring tests on the lowercased value, so quotes around the keywords do not
			// matter.
			return !(value.Contains(UNSAFE_INLINE) || value.Contains(UNSAFE_EVAL));
		}

		private static bool AreSourcesSecure(CspInstruction instructions)
		{
			// If we have a default secure setting, then we really don't have problems
			// when using the default-src modifier. Use the 'default-src' attribute setting
			// if it is available.
			if (instructions.DefaultSrcSecure)
			{
				// With a secure default-src, a directive counts against the header only if it is
				// present and insecure; an absent one falls back to default-src.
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
			else
			{
				// If there is not default source modifier then validate the other modifier values
				// and if any of them are insecure, then the header is flagged as insecure.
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

			return true;
		}
	}
}
