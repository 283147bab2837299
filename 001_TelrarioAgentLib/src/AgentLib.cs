/*
 * Managed wrapper over a native rule-evaluation library. AgentLib is the public entry point.
 * Bindings turns each managed string into a temporary NUL-terminated UTF-8 buffer and calls
 * NativeExports. Records the native side returns by pointer are copied into managed result
 * objects, then released through the matching native free function. Native calls report failure
 * with a negative int; the wrapper then reads the library's last error message and stack through
 * LastErrorMessage and throws an AgentLibException carrying both. The path, chained-command and
 * dangerous-path queries pass the native value straight back.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Telrario.AgentLib
{
    /// <summary>
    /// Implementation of IAgentLib interface
    /// </summary>
    public class AgentLib : IAgentLib
    {
        // Needed for marshaling _evalResult
        private readonly int _evalResultSize = Marshal.SizeOf<CEvalResult>();

        public AgentLib()
        {
        }

        /// <summary>
        /// Initializes the agent-lib resources.
        /// </summary>
        public void Init()
        {
            // A negative return signals failure. The error text is fetched straight after the
            // failing call, before any other native call could replace the library's last error.
            if (Bindings.Init() < 0)
            {
                NativeError error = Bindings.LastErrorMessage();
                throw new AgentLibException("Init returned an error: " + error.Message, error.StackTrace);
            }
        }

        /// <summary>
        /// Initializes the agent-lib resources with the related options.
        /// If log_dir is null, then the current directory is used.
        /// </summary>
        ///
        /// <param name="enableLogging">Indicates if logging to disk is enabled.</param>
        /// <param name="logDir">The path where logs are written.</param>
        /// <param name="logLevel">The logging level</param>
        public void InitWithOptions(bool enableLogging, string logDir, AgentLibLogLevel logLevel)
        {
            // The level is sent by its enum name upper-cased, not by its number, so
            // AgentLibLogLevel.Warn goes across as "WARN". A null logDir reaches the native side
            // as a null pointer.
            if (Bindings.InitWithOptions(enableLogging, logDir, logLevel.ToString().ToUpperInvariant()) < 0)
            {
                NativeError error = Bindings.LastErrorMessage();
                throw new AgentLibException("InitWithOptions returned an error: " + error.Message, error.StackTrace);
            }
        }

        /// <summary>
        /// Changes logging setting including whether to log and at what level to log.
        /// </summary>
        ///
        /// <param name="enableLogging">Indicates if logging to disk is enabled.</param>
        /// <param name="logLevel">The logging level</param>
        public void ChangeLogSettings(bool enableLogging, AgentLibLogLevel logLevel)
        {
            // Uses the same name-based level conversion as InitWithOptions, so Debug is sent as
            // "DEBUG".
            if (Bindings.ChangeLogSettings(enableLogging, logLevel.ToString().ToUpperInvariant()) < 0)
            {
                NativeError error = Bindings.LastErrorMessage();
                throw new AgentLibException("ChangeLogSettings returned an error: " + error.Message, error.StackTrace);
            }
        }

        /// <summary>
        /// Runs the native evaluation over one input value and copies every returned record into a
        /// list of EvalResult. A native count of zero gives an empty list.
        /// </summary>
        public List<EvalResult> EvaluateInput(string input, InputType inputType, RuleType ruleType, EvalOptions options)
        {
            // On success, size holds the record count and result points at that many contiguous
            // CEvalResult records, which stay in native memory until free_eval_result.
            int ret = Bindings.EvaluateInput(input, inputType, ruleType, options, out UIntPtr size, out IntPtr result);

            if (ret < 0)
            {
                NativeError error = Bindings.LastErrorMessage();
                throw new AgentLibException("EvaluateInput returned an error: " + error.Message, error.StackTrace);
            }

            var evalResults = new List<EvalResult>();

            // Walks the array by stepping the pointer one marshaled record at a time. CEvalResult
            // is three 8-byte fields plus a 64-byte inline array, so _evalResultSize is 88, and
            // three records are read at offsets 0, 88 and 176.
            IntPtr resultIncrementPtr = result;
            for (ulong i = 0; i < size.ToUInt64(); i++)
            {
                // PtrToStructure builds a managed copy, so the EvalResult values built here do not
                // depend on the native array once it is freed below.
                CEvalResult cEvalResult = Marshal.PtrToStructure<CEvalResult>(resultIncrementPtr);
                evalResults.Add(new EvalResult()
                {
                    RuleType = cEvalResult.RuleId,
                    InputType = cEvalResult.InputType,
                    Score = cEvalResult.Score,
                });
                resultIncrementPtr = IntPtr.Add(resultIncrementPtr, _evalResultSize);
            }

            // Frees the whole array once, after every record has been copied; any read of result
            // after this line would touch released memory.
            NativeExports.free_eval_result(result);

            return evalResults;
        }

        /// <summary>
        /// Same flow as EvaluateInput, except the native side receives the header name and value as
        /// two separate strings instead of an InputType.
        /// </summary>
        public List<EvalResult> EvaluateHeaderInput(string headerName, string headerValue, RuleType ruleType, EvalOptions options)
        {
            int ret = Bindings.EvaluateHeaderInput(headerName, headerValue, ruleType, options, out UIntPtr size, out IntPtr result);

            if (ret < 0)
            {
                NativeError error = Bindings.LastErrorMessage();
                throw new AgentLibException("EvaluateHeaderInput returned an error: " + error.Message, error.StackTrace);
            }

            var evalResults = new List<EvalResult>();

            IntPtr resultIncrementPtr = result;
            for (ulong i = 0; i < size.ToUInt64(); i++)
            {
                CEvalResult cEvalResult = Marshal.PtrToStructure<CEvalResult>(resultIncrementPtr);
                evalResults.Add(new EvalResult()
                {
                    RuleType = cEvalResult.RuleId,
                    InputType = cEvalResult.InputType,
                    Score = cEvalResult.Score,
                });
                resultIncrementPtr = IntPtr.Add(resultIncrementPtr, _evalResultSize);
            }

            NativeExports.free_eval_result(result);

            return evalResults;
        }

        /// <summary>
        /// Passes inputIndex, inputLength, the database type and the query to the native check. It
        /// returns the four native indices as unsigned 64-bit values.
        /// </summary>
        public CheckSqlQueryResult CheckQueryForSqlInjection(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery)
        {
            int ret = Bindings.CheckSqlInjectionQuery(inputIndex, inputLength, dbType, sqlQuery, out IntPtr result);

            // The finally block hands the result pointer to free_check_query_sink_result on every
            // path out of this method, including when the negative return makes it throw.
            try
            {
                if (ret < 0)
                {
                    NativeError error = Bindings.LastErrorMessage();
                    throw new AgentLibException("CheckQueryForSqlInjection returned an error: " + error.Message, error.StackTrace);
                }

                // All four fields are copied out of the native record before the finally frees it.
                var nativeResult = Marshal.PtrToStructure<CCheckQuerySinkResult>(result);
                return new CheckSqlQueryResult()
                {
                    StartIndex = nativeResult.StartIndex,
                    EndIndex = nativeResult.EndIndex,
                    BoundaryOverrunIndex = nativeResult.BoundaryOverrunIndex,
                    InputBoundaryIndex = nativeResult.InputBoundaryIndex,
                };
            }
            finally
            {
                NativeExports.free_check_query_sink_result(result);
            }
        }

        /// <summary>
        /// Same structure as CheckQueryForSqlInjection, minus the database type; both native checks
        /// return the CCheckQuerySinkResult layout and release it with the same free function.
        /// </summary>
        public CheckCmdTextResult CheckCmdForCmdInjection(int inputIndex, int inputLength, string cmdText)
        {
            int ret = Bindings.CheckCmdInjectionQuery(inputIndex, inputLength, cmdText, out IntPtr result);

            try
            {
                if (ret < 0)
                {
                    NativeError error = Bindings.LastErrorMessage();
                    throw new AgentLibException("CheckCmdForCmdInjection returned an error: " + error.Message, error.StackTrace);
                }

                var nativeResult = Marshal.PtrToStructure<CCheckQuerySinkResult>(result);
                return new CheckCmdTextResult()
                {
                    StartIndex = nativeResult.StartIndex,
                    EndIndex = nativeResult.EndIndex,
                    BoundaryOverrunIndex = nativeResult.BoundaryOverrunIndex,
                    InputBoundaryIndex = nativeResult.InputBoundaryIndex,
                };
            }
            finally
            {
                NativeExports.free_check_query_sink_result(result);
            }
        }

        /// <summary>
        /// The native 64-bit value is returned as is, without the last-error lookup that the
        /// methods above perform.
        /// </summary>
        public long GetIndexOfChainedCommand(string cmdText)
        {
            return Bindings.GetIndexOfChainedCommand(cmdText);
        }

        public bool DoesCommandContainDangerousPath(string cmdText)
        {
            return Bindings.DoesCommandContainDangerousPath(cmdText);
        }

        /// <summary>
        /// isCustomCode is forwarded as a one-byte bool, as declared on the native export.
        /// </summary>
        public bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            return Bindings.DoesFilePathBypassSecurity(pathText, isCustomCode);
        }
    }

    /// <summary>
    /// Exception for native failures that can carry the native side's stack text alongside the
    /// managed trace.
    /// </summary>
    public class AgentLibException : Exception
    {
        private readonly string _nativeStackTrace;

        public AgentLibException() : base()
        {
        }

        public AgentLibException(string message) : base(message)
        {
        }

        public AgentLibException(string message, string nativeStackTrace) : base(message)
        {
            _nativeStackTrace = nativeStackTrace;
        }

        public AgentLibException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// When native stack text was supplied, it is appended directly after the managed trace
        /// with no separator; otherwise only the managed trace is returned.
        /// </summary>
        public override string StackTrace
        {
            get
            {
                if (!string.IsNullOrEmpty(_nativeStackTrace))
                {
                    return base.StackTrace + _nativeStackTrace;
                }

                return base.StackTrace;
            }
        }
    }

    /// <summary>
    /// Holder for the message and stack text that LastErrorMessage decodes from UTF-8.
    /// </summary>
    public class NativeError
    {
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }

    /// <summary>
    /// Each string-taking binding allocates an unmanaged UTF-8 copy, calls the export and frees the
    /// copy in finally, so the pointer is valid only for that one native call.
    /// </summary>
    public static class Bindings
    {
        public static int Init()
        {
            return NativeExports.init();
        }

        /// <summary>
        /// A null logDir becomes IntPtr.Zero because NativeUtf8FromString cannot convert null.
        /// FreeHGlobal does nothing for IntPtr.Zero, so the shared finally needs no null test.
        /// </summary>
        public static int InitWithOptions(bool enableLogging, string logDir, string logLevel = "WARN")
        {
            IntPtr logDirPtr = logDir == null ? IntPtr.Zero : NativeUtf8FromString(logDir);
            IntPtr logLevelPtr = NativeUtf8FromString(logLevel);

            try
            {
                return NativeExports.init_with_options(enableLogging, logDirPtr, logLevelPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(logDirPtr);
                Marshal.FreeHGlobal(logLevelPtr);
            }
        }

        public static int ChangeLogSettings(bool enableLogging, string logLevel = "WARN")
        {
            IntPtr logLevelPtr = NativeUtf8FromString(logLevel);

            try
            {
                return NativeExports.change_log_settings(enableLogging, logLevelPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(logLevelPtr);
            }
        }

        /// <summary>
        /// resultSize and result are filled by the native call and handed straight back to
        /// AgentLib, which frees result after copying the records.
        /// </summary>
        public static int EvaluateInput(string input, InputType inputType, RuleType ruleSet, EvalOptions options, out UIntPtr resultSize, out IntPtr result)
        {
            IntPtr inputPtr = NativeUtf8FromString(input);

            try
            {
                return NativeExports.evaluate_input(inputPtr, inputType, ruleSet, options, out resultSize, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(inputPtr);
            }
        }

        public static int EvaluateHeaderInput(string headerName, string headerValue, RuleType ruleSet, EvalOptions options, out UIntPtr resultSize, out IntPtr result)
        {
            IntPtr headerNamePtr = NativeUtf8FromString(headerName);
            IntPtr headerValuePtr = NativeUtf8FromString(headerValue);

            try
            {
                return NativeExports.evaluate_header_input(headerNamePtr, headerValuePtr, ruleSet, options, out resultSize, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(headerNamePtr);
                Marshal.FreeHGlobal(headerValuePtr);
            }
        }

        public static int CheckSqlInjectionQuery(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery, out IntPtr result)
        {
            IntPtr sqlQueryPtr = NativeUtf8FromString(sqlQuery);
            try
            {
                return NativeExports.check_sql_injection_query(inputIndex, inputLength, dbType, sqlQueryPtr, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(sqlQueryPtr);
            }
        }

        public static int CheckCmdInjectionQuery(int inputIndex, int inputLength, string cmdText, out IntPtr result)
        {
            IntPtr cmdTextPtr = NativeUtf8FromString(cmdText);
            try
            {
                return NativeExports.check_cmd_injection_query(inputIndex, inputLength, cmdTextPtr, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(cmdTextPtr);
            }
        }

        public static long GetIndexOfChainedCommand(string cmdText)
        {
            IntPtr cmdTextPtr = NativeUtf8FromString(cmdText);
            try
            {
                return NativeExports.get_index_of_chained_command(cmdTextPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(cmdTextPtr);
            }
        }

        public static bool DoesCommandContainDangerousPath(string cmdText)
        {
            IntPtr cmdTextPtr = NativeUtf8FromString(cmdText);
            try
            {
                return NativeExports.does_command_contain_dangerous_path(cmdTextPtr);
            }
            finally
            {
                Marshal.FreeHGlobal(cmdTextPtr);
            }
        }

        public static bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            IntPtr pathTextPtr = NativeUtf8FromString(pathText);
            try
            {
                return NativeExports.does_file_path_bypass_security(pathTextPtr, isCustomCode);
            }
            finally
            {
                Marshal.FreeHGlobal(pathTextPtr);
            }
        }

        /// <summary>
        /// Reads the native last error in three steps: query the message and stack lengths,
        /// allocate byte buffers of exactly those sizes, then have the library copy both in. A
        /// message length of zero means there is no pending error and returns null.
        /// </summary>
        public static NativeError LastErrorMessage()
        {
            int messageLength = NativeExports.last_error_message_length();
            if (messageLength == 0)
            {
                return null;
            }

            int stackLength = NativeExports.last_error_stack_length();

            var messageBuffer = new byte[messageLength];
            var stackBuffer = new byte[stackLength];
            // The return is the number of message bytes copied, and the message is decoded over
            // that count while the stack is decoded over its full reported length. Lengths 12 and
            // 40 with 12 copied give a 12-byte message and a 40-byte stack.
            int copiedBytes = NativeExports.last_error_message(messageBuffer, messageBuffer.Length, stackBuffer, stackBuffer.Length);
            if (copiedBytes <= 0)
            {
                // A non-positive copy count is treated as a failure of the error lookup itself.
                throw new Exception("Failed to get ErrorMessage");
            }

            return new NativeError()
            {
                Message = Encoding.UTF8.GetString(messageBuffer, 0, copiedBytes),
                StackTrace = Encoding.UTF8.GetString(stackBuffer, 0, stackLength)
            };
        }

        /// <summary>
        /// Allocate a native utf8 version of the passed in string
        /// </summary>
        /// <param name="managedString">The string to be converted</param>
        /// <returns>An unmanaged pointer to UTF-8 encoded representation of the string</returns>
        /// <remarks>make sure to call FreeHGlobal on the returned pointer</remarks>
        unsafe private static IntPtr NativeUtf8FromString(string managedString)
        {
            // Counts UTF-8 bytes rather than chars, because non-ASCII characters take more than
            // one byte. "héllo" is 5 chars but 6 bytes, so 7 bytes are allocated and the
            // terminator lands at index 6. A null string makes GetByteCount throw
            // ArgumentNullException.
            int len = Encoding.UTF8.GetByteCount(managedString);
            IntPtr nativeUtf8 = Marshal.AllocHGlobal(len + 1);

            byte* utf8Bytes = (byte*)nativeUtf8.ToPointer();
            // An empty string skips encoding, so the buffer is just the single terminating zero.
            if (managedString.Length > 0)
            {
                // fixed pins the string so the pointer-based GetBytes can encode its UTF-16 chars
                // straight into the unmanaged buffer. len + 1 is the room available, which is
                // always more than the len bytes written.
                fixed (char* utf16Chars = managedString)
                {
                    Encoding.UTF8.GetBytes(utf16Chars, managedString.Length, utf8Bytes, len + 1);
                }
            }
            // Writes the NUL that marks the end of the string for C code, since GetBytes does not
            // add one.
            utf8Bytes[len] = 0;
            return nativeUtf8;
        }
    }
}
