/*
 * Lists an assembly's types even when some of them fail to load. On failure it falls back to the
 * partial array carried by ReflectionTypeLoadException and logs a detailed debug message. The
 * message builder counts the null slots in that array and appends each loader exception. It also
 * copes with an assembly whose FullName throws NotImplementedException.
 */
using DalteNo.Logs;
using System;
using System.Linq;
using System.Reflection;
using System.Text;

namespace DalteNo.Utilities {
	public static class AssemblyExtensions {

		/// <summary>
		/// Gets a set of types as an Array from the given Assembly that are able to be loaded.
		/// Useful for handling a ReflectionTypeLoadException that prevents calling Assembly.GetTypes().
		/// </summary>
		public static Type[] GetLoadableTypes(this Assembly assembly) {
			try {
				return assembly.GetTypes();
			} catch (ReflectionTypeLoadException e) {
				Logging.LogDebug(() => BuildReflectionExceptionDebugMessage(assembly, e)); // defer calculation of full details
				// Types holds null in each slot that failed to load. When Types itself is null,
				// the result is an empty array rather than null.
				var nonNulls = e.Types?.Where(t => t != null);
				return nonNulls?.ToArray() ?? new Type[0];
			}
		}

		private static string BuildReflectionExceptionDebugMessage(Assembly assembly, ReflectionTypeLoadException reflectionTypeLoadException) {
			var stringBuilder = new StringBuilder(1024);
			var assemblyName = GetFullNameOrUnknown(assembly);
			stringBuilder.Append("An exception of type ").Append(reflectionTypeLoadException.GetType().Name).Append(" was thrown when attempting to get types from the ").Append(assemblyName).Append(" assembly.");
			if (reflectionTypeLoadException.Types == null || !reflectionTypeLoadException.Types.Any()) {
				stringBuilder.Append(" No types could be retrieved.");
			} else {
				// Example: if Types has length 10 with 3 nulls, the message says 3 of the total 10
				// types could not be retrieved.
				var count = reflectionTypeLoadException.Types.Count(t => t == null);
				stringBuilder.Append(" It appears that ").Append(count).Append(" of the total ").Append(reflectionTypeLoadException.Types.Length).Append(" types could not be retrieved.");
			}
			if (reflectionTypeLoadException.LoaderExceptions?.Any() == true) {
				stringBuilder.Append(" ").Append(nameof(ReflectionTypeLoadException.LoaderExceptions)).Append(" contains the following exception(s):");
				foreach (var exception in reflectionTypeLoadException.LoaderExceptions) {
					stringBuilder.AppendLine().Append(exception);
				}
			}
			return stringBuilder.ToString();
		}

		private static string GetFullNameOrUnknown(Assembly assembly) {
			try {
				return assembly.FullName;
			} catch (NotImplementedException) {
				return "unknown";
			}
		}

	}
}
