/*
 * Writes a debug log entry describing an intercepted call: the rule's method signature, the
 * receiver, the arguments, the return value and the current stack. The text is built inside a
 * delegate handed to the logger. Arguments are rendered one by one with their runtime types, so a
 * null, a char buffer or a throwing ToString still produces readable output.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy;
using NLog;

namespace LanlaTra.Instrumentation
{
    public static class DataFlowLoggingHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DataFlowLoggingHelper));

        public static void LogMethod(DataFlowContext context, Rule rule)
        {
            Logger.Debug(() =>
                             {
                                 StringBuilder builder = new StringBuilder();
                                 // Environment.StackTrace is read when the delegate runs, so the
                                 // trace also contains this helper's and the logger's own frames.
                                 builder.AppendLine("CallbackAction " )
                                     .AppendLine($"MethodSignature: '{rule.MethodSignature}'")
                                     .AppendLine($"ThisObject: '{context.ThisObject}'")
                                     .AppendLine($"ParamArray: '{JoinParametersAsString(context.ParamArray)}'")
                                     .AppendLine($"ReturnObject: '{context.ReturnObject}'")
                                     .AppendLine($"StackTrace: '{Environment.StackTrace}'");
                                 return builder.ToString();
                             });
        }

        private static string JoinParametersAsString(IReadOnlyList<object> parameterArray)
        {
            // Null and empty argument lists both log as an empty string.
            if (parameterArray == null)            
                return String.Empty;

            if (parameterArray.Count == 0)            
                return String.Empty;            

            string[] strArray = new string[parameterArray.Count];
            for (int i = 0; i < parameterArray.Count; i++) 
            {
                object val = parameterArray[i];

                if (val == null)
                {
                    strArray[i] = "[NULL]";
                    continue;
                }

                // Char arrays print their length and their text with NUL characters stripped; for
                // example, {'a','\0','b'} becomes "[System.Char[3]]ab".
                if (val is char[] charArray)
                {
                    strArray[i] = $"[System.Char[{charArray.Length}]]{new string(charArray).Replace("\0", "")}";
                    continue;
                }
                try
                {
                    // Other values print as runtime type and then value, so { null, 5 } joins to
                    // "[NULL],[System.Int32]5". An exception from the value's ToString is caught
                    // and written in its place.
                    strArray[i] = $"[{val.GetType()}]{val}";
                }
                catch (Exception ex)
                {
                    strArray[i] = $"[Exception calling ToString(): {ex}]";
                }
            }

            return string.Join(",", strArray);
        }
    }
}
