/*
 * Matches only files with a .log extension whose log type is Module, Profiler, Security, Findings
 * or Communication. Both checks ignore case, so "App.LOG" with type "module" matches.
 */
using System;
using System.IO;

namespace LanlaTra.Logs.MetadataFilters
{
	public class TypeLogMetadataFilter : ITypeLogMetadataFilter
	{
		public bool IsMatch(ILogMetadata metadata)
		{
			var logByExtension = String.Equals(".log", Path.GetExtension(metadata.Location), StringComparison.OrdinalIgnoreCase);
			// A null log type equals none of the names, so such logs never match.
			var logByLogType = String.Equals("Module", metadata.LogType, StringComparison.OrdinalIgnoreCase) ||
			                   String.Equals("Profiler", metadata.LogType, StringComparison.OrdinalIgnoreCase) ||
			                   String.Equals("Security", metadata.LogType, StringComparison.OrdinalIgnoreCase) ||
			                   String.Equals("Findings", metadata.LogType, StringComparison.OrdinalIgnoreCase) ||
			                   String.Equals("Communication", metadata.LogType, StringComparison.OrdinalIgnoreCase);

			return logByExtension && logByLogType;
		}
	}
}
