/*
 * Formats one intercepted call as a single debug log entry holding the rule signature, the target,
 * each argument, the return value and the current stack trace.
 */
using DalteNo.Utilities;
using System;

namespace LanlaTra.DataFlow
{
    public static class DataFlowLoggingHelper
    {
        public static void LogMethod(DataFlowContext context, DalteNo.Policy.Rule rule)
        {
            // Gives an empty string when there are no arguments, so the args section prints as ''.
            var paramsString = JoinParametersAsString(context.ParamArray);

            // Each section starts with Environment.NewLine and then a literal CRLF, so sections
            // are separated by blank lines. The target and return value are shown through their
            // ToString.
            Logging.LogDebug($"NetCoreCallbackAction Sig:'{rule.MethodSignature}' {Environment.NewLine}" +
                $"\r\nthis:'{context.ThisObject}'{Environment.NewLine}" +
                $"\r\nargs:'{paramsString}'{Environment.NewLine}" +
                $"\r\nreturn:'{context.ReturnObject}'{Environment.NewLine}" +
                $"\r\nstack: {Environment.StackTrace}");
        }

        private static string JoinParametersAsString(object[] parameterArray)
        {
            if (parameterArray == null)
            {
                return string.Empty;
            }

            if (parameterArray.Length == 0)
            {
                return string.Empty;
            }

            string[] parameterStringArray = new string[parameterArray.Length];

            for (int i = 0; i < parameterArray.Length; i++)
            {
                object item = parameterArray[i];

                if (item == null)
                {
                    // "[NULL]" keeps a position for a null argument, so the positions in the
                    // joined list still match the argument indexes.
                    parameterStringArray[i] = "[NULL]";
                    continue;
                }

                if (item is char[] charArray)
                {
                    // Char arrays show their length and text with NUL characters removed. For
                    // example, {'a','\0','b'} becomes "[System.Char[3]]ab".
                    parameterStringArray[i] = $"[System.Char[{charArray.Length}]]{new string(charArray).Replace("\0", "")}";
                    continue;
                }

                // The type name is written in brackets before the value. An exception from the
                // argument's ToString is caught and written in its place, so one argument cannot
                // stop the log entry.
                try
                {
                    parameterStringArray[i] = "[" + item.GetType().ToString() + "]" + item.ToString();
                }
                catch (Exception ex)
                {
                    parameterStringArray[i] = "[Exception calling ToString(): " + ex.ToString() + "]";
                }
            }

            // Comma-joined with no spaces. For example, a null and an int 5 give
            // "[NULL],[System.Int32]5".
            return string.Join(",", parameterStringArray);
        }
    }
}
