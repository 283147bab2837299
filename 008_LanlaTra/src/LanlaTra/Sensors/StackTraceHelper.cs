/*
 * Builds a stack trace for a protection rule sample that leaves out the product's own frames.
 * GenerateProtectStackTrace and CreateFrameSig both get a frame's type name from
 * GetTypeNameFromMethodBase and then use IsTelrarioType to decide whether to drop that frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using DalteNo.TeamServerMessages.ApplicationActivity;

namespace LanlaTra.Sensors
{
    public static class StackTraceHelper
    {
        public static IReadOnlyList<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
        {
            var stackTraceElements = new List<ProtectionRuleSampleStackTraceElement>();
            // Skipping one frame leaves out this method itself. Passing true asks for file and
            // line data, but without symbols GetFileName gives null and GetFileLineNumber gives 0.
            var frames = new StackTrace(1, true).GetFrames();

            if (frames == null)
            {
                return stackTraceElements;
            }

            foreach (var frame in frames)
            {
                var method = frame.GetMethod();
                // A frame with no method has no type or name to report, so it is skipped.
                if (method == null) continue;
                var methodName = method.Name;
                var typeName = GetTypeNameFromMethodBase(method);

                // Drops every frame whose type name starts with "Telrario" (ordinal,
                // case-sensitive), so the agent's own frames never appear.
                if (IsTelrarioType(typeName))
                {
                    continue;
                }

                stackTraceElements.Add(new ProtectionRuleSampleStackTraceElement(
                    typeName,
                    methodName,
                    frame.GetFileName() ?? string.Empty,
                    frame.GetFileLineNumber()));
            }

            return stackTraceElements;
        }

        public static string GetTypeNameFromMethodBase(MethodBase method)
        {
            if (method.DeclaringType == null)
            {
                return "unknown";
            }

            // Nested types print with "+", so "Outer+Inner" becomes "Outer.Inner". Methods with no
            // declaring type get the fixed name "unknown".
            return method.DeclaringType.ToString().Replace("+", ".");
        }

        public static string CreateFrameSig(MethodBase method)
        {
            var typeName = GetTypeNameFromMethodBase(method);

            if (IsTelrarioType(typeName))
            {
                // Null means the frame belongs to the product and has no signature, so callers
                // must handle a null result.
                return null;
            }

            return typeName + "." + method.Name;
        }

        public static bool IsTelrarioType(string typeName)
        {
            // The check is ordinal and case-sensitive, so "telrario.X" does not match and its
            // frame is kept.
            return typeName.StartsWith("Telrario", StringComparison.Ordinal)
                || typeName.StartsWith("LanlaTra", StringComparison.Ordinal)
                || typeName.StartsWith("DalteNo", StringComparison.Ordinal);
        }
    }
}
