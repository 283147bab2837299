using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors
{
	public static class StackTraceHelper
	{
		/// <summary>
		/// Generate our clsses for protection.
		/// </summary>
		public static List<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
		{
			var sampleStackTrace = new List<ProtectionRuleSampleStackTraceElement>();
			// Skipping 1 frame so we don't log our own method.
			var stackTrace = new StackTrace(1, true);
			var frames = stackTrace.GetFrames();
			if (frames == null) return sampleStackTrace;

			foreach (var frame in frames)
			{
				var method = frame.GetMethod();
				if (method == null) continue;
				var methodName = method.Name;
				var className = GetTypeNameFromMethodBase(method);

				// Monitor frames are dropped so the reported trace starts in application or
				// framework code.
				if (IsTelrarioType(className))
				{
					continue;
				}

				sampleStackTrace.Add(new ProtectionRuleSampleStackTraceElement(className, methodName, frame.GetFileName() ?? string.Empty, frame.GetFileLineNumber()));

			}
			return sampleStackTrace;
		}

		/// <summary>
		/// Gets the fully qualified name for a given MethodBase, without the generic arguments.
		/// </summary>
		/// <param name="method">MethodBase who's DeclaringType will be used to construct the name of the type.</param>
		/// <returns>The formatted name of the type containing the method.</returns>
		public static string GetTypeNameFromMethodBase(MethodBase method)
		{
			if (method.DeclaringType == null)
			{
				return "unknown";
			}
			// Nested types use '+' in their names; replacing it gives a dotted name like
			// "Outer.Inner".
			return method.DeclaringType.ToString().Replace('+', '.');
		}

		/// <summary>
		/// Generate a human readable frame signature stackitem
		/// </summary>
		public static string CreateFrameSig(MethodBase method)
		{
			var className = GetTypeNameFromMethodBase(method);
			if (IsTelrarioType(className))
			{
				// Null signals a monitor frame the caller should leave out.
				return null;
			}
			return className + "." + method.Name;
		}

		public static bool IsTelrarioType(string typeName)
		{
			// Ordinal prefix test: case-sensitive and independent of culture.
			return typeName.StartsWith("Telrario", System.StringComparison.Ordinal) // No alloc
				|| typeName.StartsWith("LanlaTra", System.StringComparison.Ordinal)
				|| typeName.StartsWith("DalteNo", System.StringComparison.Ordinal);
		}
	}
}
