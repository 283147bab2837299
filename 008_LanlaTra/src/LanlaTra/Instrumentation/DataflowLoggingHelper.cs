/*
 * Writes a debug description of an intercepted call: the rule's method signature, the this object,
 * each parameter with its runtime type, the return value and the current stack trace. The text is
 * built inside the lambda handed to NLog, so no formatting is done when debug logging is off.
 */
using System;
using System.Collections.Generic;
using System.Text;
using LanlaTra.Instrumentation.Policy;
using NLog;

namespace LanlaTra.Instrumentation
{
    public static class DataflowLoggingHelper
    {
        static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger("DataflowLoggingHelper");

        public static void LogMethod(DataflowContext context, Rule rule)
        {
            Logger.Debug(() =>
            {
                var builder = new StringBuilder();

                // Environment.StackTrace is read when the message is built. It therefore includes
                // the logging frames and is not the stack cached on the context.
                builder.AppendLine("CallbackAction ")
                    .AppendLine("MethodSignature: '" + rule.MethodSignature + "'")
                    .AppendLine(string.Format("ThisObject: '{0}'", context.ThisObject))
                    .AppendLine("ParamArray: '" + JoinParametersAsString(context.ParamArray) + "'")
                    .AppendLine(string.Format("ReturnObject: '{0}'", context.ReturnObject))
                    .AppendLine("StackTrace: '" + Environment.StackTrace + "'");

                return builder.ToString();
            });
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise entries are joined with commas,
        /// e.g. {null, "ab", char[]{'h','i','\0'}} gives
        /// "[NULL],[System.String]ab,[System.Char[3]]hi".
        /// </summary>
        private static string JoinParametersAsString(IReadOnlyList<object> parameterArray)
        {
            var response = string.Empty;

            if (parameterArray != null &&
                parameterArray.Count > 0)
            {
                var responses = new string[parameterArray.Count];

                for (var i = 0; i < parameterArray.Count; i++)
                {
                    var parameter = parameterArray[i];

                    // Character arrays are shown as text with NUL characters removed, while the
                    // prefix keeps the array's full length.
                    if (parameter == null)
                        responses[i] = "[NULL]";
                    else if (parameter is char[] c)
                        responses[i] = $"[System.Char[{c.Length}]]{new string(c).Replace("\0", "")}";
                    else
                    {
                        // A parameter whose ToString throws is recorded with the exception text
                        // instead of aborting the whole message.
                        try
                        {
                            responses[i] = $"[{parameter.GetType()}]{parameter}";
                        }
                        catch (Exception e)
                        {
                            responses[i] = $"[Exception calling ToString(): {e}]";
                        }
                    }
                }

                response = string.Join(",", responses);
            }

            return response;
        }
    }
}
