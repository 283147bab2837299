/*
 * Writes a debug log entry describing an intercepted method call: the rule's method signature, the
 * receiver, every argument, the return value and the current stack trace. LogMethod passes the
 * message as a lambda, and JoinParametersAsString renders the argument array into one string.
 */
#region Using Directives

using System;
using DalteNo.Logs.Logging;
using LanlaTra.Policy;
using NLog;

#endregion

namespace LanlaTra.Sensors.DataFlow
{
    public static class DataFlowLoggingHelper
    {
        #region Methods

        public static void LogMethod(DataFlowContext context, Rule rule)
        {
            GlobalLogger.Debug(() => $"CallbackAction Sig:'{rule.MethodSignature}' {Environment.NewLine}\r\nthis:'{context.ThisObject}'{Environment.NewLine}\r\nargs:'{JoinParametersAsString(context.ParamArray)}'{Environment.NewLine}\r\nreturn:'{context.ReturnObject}'{Environment.NewLine}\r\nstack: {Environment.StackTrace}");
        }

        private static string JoinParametersAsString(object[] parameterArray)
        {
            // A null array and an empty array both yield an empty string, so the args field prints
            // as ''.
            if (parameterArray == null)
            {
                return string.Empty;
            }

            if (parameterArray.Length == 0)
            {
                return string.Empty;
            }
            string[] paramStrArray = new string[parameterArray.Length];
            for (int i = 0; i < parameterArray.Length; ++i)
            {
                object param = parameterArray[i];
                if (param == null)
                {
                    paramStrArray[i] = "[NULL]";
                    continue;
                }
                if (param is char[] paramCharArray)
                {
                    // Char arrays show their length and text with null characters removed, e.g.
                    // {'a','b','\0'} gives "[System.Char[3]]ab".
                    paramStrArray[i] = string.Format("[System.Char[{0}]]{1}", paramCharArray.Length, new String(paramCharArray).Replace("\0", ""));
                }
                else
                {
                    // If an argument's ToString throws, the exception text replaces only that
                    // entry.
                    try
                    {
                        paramStrArray[i] = string.Format("[{0}]{1}", param.GetType(), param);
                    }
                    catch (Exception flowEx)
                    {
                        paramStrArray[i] = string.Format("[Exception calling ToString(): {0}]", flowEx);
                    }
                }
            }
            // Entries are comma-joined without spaces, e.g. "[NULL],[System.Int32]5".
            return String.Join(",", paramStrArray);
        }
        #endregion
    }
}
