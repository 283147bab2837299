/*
 * Builds a list of stack frames for protection findings, leaving out frames whose declaring type
 * falls in the agent's own namespaces. It also forms short Type.Method signatures using the same
 * filter.
 */
using DalteNo;
using DalteNo.TeamServerMessages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace LanlaTra.Sensors
{
	public static class StackTraceHelper
	{
		/// <summary>
		/// Starts one frame up so this method is left out. Frames without a method are dropped, a
		/// missing file name becomes empty, and the line number is 0 when the runtime has no line
		/// information.
		/// </summary>
		public static List<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
		{
			List<ProtectionRuleSampleStackTraceElement> elements = new List<ProtectionRuleSampleStackTraceElement>();
			// skipFrames = 1 since we don't need this one
			StackTrace st = new StackTrace(1, fNeedFileInfo: true);
			StackFrame[] stackFrames = st.GetFrames();
			foreach (StackFrame frame in stackFrames)
			{
				MethodBase method = frame.GetMethod();
				if (method == null) continue;
				string methodName = method.Name;
				string typeName = GetTypeNameFromMethodBase(method);
				if (IsTelrarioType(typeName))
				{
					continue;
				}
				string file = frame.GetFileName() ?? string.Empty;
				int line = frame.GetFileLineNumber();
				elements.Add(new ProtectionRuleSampleStackTraceElement(typeName, methodName, file, line));
			}
			return elements;
		}

		/// <summary>
		/// Nested types print as Outer+Inner and are rewritten to Outer.Inner; a method without a
		/// declaring type reports "unknown".
		/// </summary>
		public static string GetTypeNameFromMethodBase(MethodBase method)
		{
			if (method.DeclaringType == null)
			{
				return "unknown";
			}
			return method.DeclaringType.ToString().Replace("+", ".");
		}

		public static string CreateFrameSig(MethodBase method)
		{
			string declaringType = GetTypeNameFromMethodBase(method);
			if (IsTelrarioType(declaringType))
			{
				return null;
			}
			return $"{declaringType}.{method.Name}";
		}

		/// <summary>
		/// These are ordinal prefix checks. "LanlaTra" has no trailing dot, so any type name
		/// starting with those letters matches.
		/// </summary>
		public static bool IsTelrarioType(string typeName)
		{
			return typeName.StartsWith("LanlaTra", StringComparison.Ordinal) ||
				typeName.StartsWith("Telrario.", StringComparison.Ordinal) ||
				typeName.StartsWith("DalteNo", StringComparison.Ordinal) ||
				typeName.StartsWith("System.CannotUnloadAppDomainException", StringComparison.Ordinal);
		}
	}
}
