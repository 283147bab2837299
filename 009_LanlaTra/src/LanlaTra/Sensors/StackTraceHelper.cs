/*
 * Builds a filtered stack trace for protection samples and frame signatures, dropping frames whose
 * declaring type name starts with one of the prefixes in IsTelrarioType so only frames from other
 * code remain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using DalteNo.TeamServerMessages;

namespace LanlaTra.Sensors
{
    public static class StackTraceHelper
    {
        public static List<ProtectionRuleSampleStackTraceElement> GenerateProtectStackTrace()
        {
            var result = new List<ProtectionRuleSampleStackTraceElement>();
            var stack = new StackTrace(1, true);
            var frames = stack.GetFrames();
            if (frames == null)
            {
                return result;
            }
            for (var i = 0; i < frames.Length; i++)
            {
                var sf = frames[i];
                var frame = sf.GetMethod();
                if (frame == null) continue;
                var methodName = frame.Name;
                var typeName = GetTypeNameFromMethodBase(frame);

                if (IsTelrarioType(typeName)) continue;
                result.Add(new ProtectionRuleSampleStackTraceElement(typeName, methodName, sf.GetFileName() ?? string.Empty, sf.GetFileLineNumber()));
            }
            return result;
        }


        public static string GetTypeNameFromMethodBase(MethodBase method)
        {
            if (method.DeclaringType == null)
            {
                return "unknown";
            }

            // Nested types print as Outer+Inner; replacing + gives Outer.Inner. Methods without a
            // declaring type are reported as unknown.
            return method.DeclaringType.ToString().Replace("+", ".");
        }

        /// <summary>
        /// Returns Namespace.Type.Method, or null for filtered types.
        /// </summary>
        public static string CreateFrameSig(MethodBase method)
        {
            string typeName = GetTypeNameFromMethodBase(method);

            if (IsTelrarioType(typeName))
            {
                return null;
            }

            return typeName + "." + method.Name;
        }

        /// <summary>
        /// Ordinal, case-sensitive prefix match; the name unknown never matches.
        /// </summary>
        public static bool IsTelrarioType(string typeName)
        {
            return typeName.StartsWith("Telrario", StringComparison.Ordinal)
                || typeName.StartsWith("LanlaTra", StringComparison.Ordinal)
                || typeName.StartsWith("DalteNo", StringComparison.Ordinal)
                || typeName.StartsWith("System.CannotUnloadAppDomainException", StringComparison.Ordinal);
        }
    }
}
