using System;
using DalteNo.Logs;
using DalteNo.Policy;

namespace LanlaTra.Sensors.DataFlow
{
    /// <summary>
    /// Debug logging can slow the overall application. Make sure we only do it when needed.
    /// </summary>
    /// <remarks>
    /// Technically only the string interpolation should be in LogDebug as it's the calculation.
    /// </remarks>
    public static class DataFlowLoggingHelper
    {
        public static void LogMethod(DataFlowContext context, Rule rule)
        {
            // The whole message, including the Environment.StackTrace capture, is built inside the
            // lambda, so it is computed only when debug logging is on. Each line ends with
            // Environment.NewLine and an extra CR LF.
            Logging.LogDebug(() => $"NetCoreCallbackAction Sig:'{rule.MethodSignature}' {Environment.NewLine}\r\nthis:'{context.ThisObject}'{Environment.NewLine}\r\nargs:'{GetArgumentsString(context.ParamArray)}'{Environment.NewLine}\r\nreturn:'{context.ReturnObject}'{Environment.NewLine}\r\nstack: {Environment.StackTrace}");
        }

        /// <summary>
        /// Builds a readable string of the argument types and values.
        /// </summary>
        private static string GetArgumentsString(object[] paramArray)
        {
            // A null array and an empty array both give an empty string.
            if (paramArray == null)
            {
                return string.Empty;
            }

            if (paramArray.Length == 0)
            {
                return string.Empty;
            }

            var parts = new string[paramArray.Length];
            for (var i = 0; i < paramArray.Length; i++)
            {
                var obj = paramArray[i];

                if (obj == null)
                {
                    parts[i] = "[NULL]";
                }
                else if (obj is char[] charArray)
                {
                    // Char arrays can be padded with nul characters past their data. The length is
                    // kept, and the nul characters are removed from the shown text.
                    parts[i] = $"[System.Char[{charArray.Length}]]{new string(charArray).Replace("\0", "")}";
                }
                else
                {
                    try
                    {
                        // ToString on an application object may throw. Catching it here means one
                        // argument cannot stop the whole log line. For example, an int 5 shows as
                        // "[System.Int32]5".
                        parts[i] = $"[{obj.GetType()}]{obj}";
                    }
                    catch (Exception e)
                    {
                        parts[i] = $"[Exception calling ToString(): {e}]";
                    }
                }
            }

            // For example, a string "a" and a null give "[System.String]a,[NULL]".
            return string.Join(",", parts);
        }
    }
}
