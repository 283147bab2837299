using System;
using System.Text;

namespace DalteNo.Utilities
{
    /// <summary>
    /// This utility is designed to pull standrard exception message details,
    /// which may be useful to customers attempting to self-debug exceptions.
    /// </summary>
    public static class ExceptionUtil
    {
        /// <summary>
        /// Appends additional details about inner exceptions. These are
        /// unnecssary in errors logged to our files but helpful for the
        /// event log.
        /// </summary>
        /// <param name="sb"></param>
        /// <param name="e"></param>
        public static void AppendInnerExceptionMessage(StringBuilder sb, Exception e)
        {
            // Nothing is appended when there is no inner exception, so the builder is left
            // unchanged.
            if (e.InnerException != null)
            {
                // The whole outer exception is formatted here, and its text includes the inner
                // exception chain and stack traces, not only the inner message.
                sb.Append($"InnerError:{e}{Environment.NewLine}");
            }
        }
    }
}
