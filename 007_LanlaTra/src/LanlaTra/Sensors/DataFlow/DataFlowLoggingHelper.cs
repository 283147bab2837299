/*
 * Builds a debug log entry for a rule callback. The entry holds the method signature, receiver,
 * arguments, return value and the current stack trace, and is passed to the global logger inside a
 * delegate.
 */
using System;
using DalteNo.Logs.Logging;
using LanlaTra.Policy;

namespace LanlaTra.Sensors.DataFlow
{
    public static class DataFlowLoggingHelper
    {
        public static void LogMethod(DataFlowContext context, Rule rule)
        {
            GlobalLogger.Debug(() => {
                // Placeholder {4} is Environment.NewLine, added after each value on top of the
                // literal \r\n.
                return string.Format(
                    "CallbackAction Sig:'{0}' {4}\r\n" +
                    "this:'{1}'{4}\r\n" +
                    "args:'{2}'{4}\r\n" +
                    "return:'{3}'{4}\r\n" +
                    "stack: {5}",
                rule.MethodSignature,
                context.ThisObject,
                JoinParametersAsString(context.ParamArray),
                context.ReturnObject,
                Environment.NewLine,
                Environment.StackTrace
                );
            });
        }

        /// <summary>
        /// Null or empty input gives an empty string. Otherwise each entry is "[type]value", joined
        /// by commas with no spaces. For example, {null, "a", 5} gives
        /// "[NULL],[System.String]a,[System.Int32]5".
        /// </summary>
        private static string JoinParametersAsString(object[] parameterArray)
        {
            if(parameterArray == null) return string.Empty;
            if(parameterArray.Length == 0) return string.Empty;

            string[] strArr = new string[parameterArray.Length];
            for(int i = 0; i < parameterArray.Length; i++)
            {
                object item = parameterArray[i];

                if(item == null)
                {
                    strArr[i] = "[NULL]";
                    continue;
                }

                //handle System.Char[], because the ToString implementation is never right
                char[] ca = item as char[];
                if(ca != null)
                {
                    // This shows the length and the text with NUL characters removed. For example,
                    // {'h','i','\0'} gives "[System.Char[3]]hi".
                    strArr[i] = string.Format("[System.Char[{0}]]{1}", ca.Length, new string(ca).Replace("\0", ""));
                    continue;
                }

                // A throwing ToString only replaces its own entry with the exception text, so the
                // remaining arguments are still logged.
                try
                {
                    strArr[i] = string.Format("[{0}]{1}", item.GetType(), item);
                }
                catch(Exception ex)
                {
                    strArr[i] = string.Format("[Exception calling ToString(): {0}]", ex);
                }


            }

            return string.Join(",", strArr);
        }
    }
}
