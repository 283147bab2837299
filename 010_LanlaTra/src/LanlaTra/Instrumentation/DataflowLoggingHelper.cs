/*
 * Builds a multi-line debug log entry for one instrumented call, made of the rule's method
 * signature, the context's this object, parameters and return value, and the current stack trace.
 * LogMethod builds the text inside a lambda passed to Logger.Debug. JoinParametersAsString renders
 * each parameter as its runtime type followed by its value, and joins them with commas.
 */
using System.Collections.Generic;
using System.Text;
using DalteNo.Logs;
using LanlaTra.Instrumentation.Policy;
using NLog;

namespace LanlaTra.Instrumentation
{
    public static class DataflowLoggingHelper
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(DataflowLoggingHelper));

        public static void LogMethod(DataflowContext context, Rule rule)
        {
            Logger.Debug(() =>
            {
                var logEntry = new StringBuilder();
                logEntry
                    .AppendLine("CallbackAction ")
                    .AppendLine($"MethodSignature: '{rule.MethodSignature}'")
                    .AppendLine($"ThisObject: '{context.ThisObject}'")
                    .AppendLine($"ParamArray: '{JoinParametersAsString(context.ParamArray)}'")
                    .AppendLine($"ReturnObject: '{context.ReturnObject}'")
                    .AppendLine($"StackTrace: '{System.Environment.StackTrace}'");

                return logEntry.ToString();
            });
        }

        private static string JoinParametersAsString(IReadOnlyList<object> parameterArray)
        {
            if (parameterArray == null)
            {
                return string.Empty;
            }

            if (parameterArray.Count <= 0)
            {
                return string.Empty;
            }

            var data = new string[parameterArray.Count];

            for (var i = 0; i < parameterArray.Count; i++)
            {
                var value = parameterArray[i];

                if (value == null)
                {
                    data[i] = "[NULL]";
                    continue;
                }

                // A char[] prints its full length, then its text with NUL characters removed; for
                // example, {'a','b','\0','\0'} gives "[System.Char[4]]ab".
                if (value is char[] charArray)
                {
                    // 0 delimited, we need to provide the count.
                    var length = charArray.Length;

                    // remove the delimiter
                    data[i] = $"[System.Char[{length}]]{new string(charArray).Replace("\0", "")}";
                    continue;
                }

                // The interpolation calls the value's ToString, which may throw. The exception
                // text is put in that parameter's slot, so the other parameters are still logged.
                try
                {
                    data[i] = $"[{value.GetType()}]{value}";
                }
                catch (System.Exception exception)
                {
                    data[i] = $"[Exception calling ToString(): {exception}]";
                }
            }

            return string.Join(",", data);
        }
    }
}
