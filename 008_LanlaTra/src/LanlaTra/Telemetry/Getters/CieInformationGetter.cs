/*
 * Detects whether the instrumentation engine DLL is loaded in the current process by scanning the
 * process's modules. It also reads the engine version from the folder name in that DLL's full
 * path.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace LanlaTra.Telemetry.Getters
{
	public class CieInformationGetter
	{
		public readonly Regex CieVersionRegex = new Regex(
			@"^.*Microsoft CLR Instrumentation Engine\\(?<version>\d+\.\d+\.\d+(\.\d+)?(-build\d+(-\d+)?)?(_Debug)?)\\Instrumentation(64|32)\\MicrosoftInstrumentationEngine_(x64|x86)\.dll$",
			RegexOptions.IgnoreCase);

		public bool IsCieLoaded() => GetCieProcessModule() != null;

		public string GetCieVersion()
		{
			var cieModule = GetCieProcessModule();
			if (cieModule?.FileVersionInfo.FileName is null)
			{
				return null;
			}
			var match = CieVersionRegex.Match(cieModule.FileVersionInfo.FileName);
			var version = match.Groups["version"];
			return version.Success ? version.Value : null;
		}

		/// <summary>
		/// Module names are compared case-sensitively. Any error while enumerating modules is
		/// swallowed and reported as not loaded.
		/// </summary>
		private ProcessModule GetCieProcessModule()
		{
			try
			{
				using var currentProcess = Process.GetCurrentProcess();

				foreach (ProcessModule currentModule in currentProcess.Modules)
				{
					// ReSharper disable once StringLiteralTypo
					if (currentModule.ModuleName == "MicrosoftInstrumentationEngine_x86.dll" ||
					    currentModule.ModuleName == "MicrosoftInstrumentationEngine_x64.dll")
					{
						return currentModule;
					}
				}
			}
			catch (Exception)
			{
			}
			return null;
		}
	}
}
