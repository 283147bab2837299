/*
 * Builds a debug log entry for an intercepted call, holding the rule's method signature, the this
 * object, each argument rendered separately, the return value and the current stack trace. The
 * text is passed to Logging.LogDebug as a delegate rather than as a finished string.
 */
using System;
using DalteNo.Logs;
using DalteNo.Policy;

namespace LanlaTra.Sensors.DataFlow
{
    public static class DataFlowLoggingHelper
    {
        public static void LogMethod(DataFlowContext context, Rule rule)
        {
            Logging.LogDebug(
                () =>
                {
                    // Each labelled field is followed by a literal CRLF and then
                    // Environment.NewLine before the next label.
                    return string.Format(
                    "NetCoreCallbackAction Sig:'{0}' {1}\r\nthis:'{2}'{3}\r\nargs:'{4}'{5}\r\nreturn:'{6}'{7}\r\nstack: {8}",
                    rule.MethodSignature, Environment.NewLine,
                    context.ThisObject, Environment.NewLine,
                    JoinParametersAsString(context.ParamArray), Environment.NewLine,
                    context.ReturnObject, Environment.NewLine,
                    Environment.StackTrace);
                });
        }
        /// <summary>
        /// Null or empty arrays give an empty string; otherwise each argument becomes a bracketed
        /// type tag followed by its text, joined with commas, so [null, 5] gives
        /// [NULL],[System.Int32]5.
        /// </summary>
        private static string JoinParametersAsString(Object[] parameterArray)
        {
            if (parameterArray == null)
            {
                return string.Empty;
            }
            if (parameterArray.Length == 0)
            {
                return string.Empty;
            }
            string[] stringParams = new string[parameterArray.Length];
            for (int i = 0; i < parameterArray.Length; i++)
            {
                object o = parameterArray[i];
                if (o == null)
                {
                    stringParams[i] = "[NULL]";
                    continue;
                }
                char[] cArray = o as char[];
                if (cArray != null)
                {
                    // A char array shows its length and its content with NUL characters removed,
                    // so {'a','\0','b'} becomes [System.Char[3]]ab.
                    stringParams[i] = $"[System.Char[{cArray.Length}]]{new string(cArray).Replace("\0", "")}";
                    continue;
                }
                // A ToString that throws is caught, so one bad argument does not stop the rest of
                // the line.
                try
                {
                    stringParams[i] = "[" + o.GetType().ToString() + "]" + o.ToString();
                }
                catch (Exception ee)
                {
                    stringParams[i] = "[Exception calling ToString(): " + ee.ToString() + "]";
                }
            }
            return string.Join(",", stringParams);
        }
    }
}
