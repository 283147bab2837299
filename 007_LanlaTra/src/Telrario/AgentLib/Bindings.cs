using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telrario.AgentLib
{
    public partial class Bindings
    {
        /// <summary>
        /// Null until Init or InitWithOptions has run; every other member checks it and throws
        /// AgentLibException while it is null.
        /// </summary>
        private NativeDelegates? _nativeDelegates;

        /// <summary>
        /// Initializes an instance of the AgentLib.
        /// </summary>
        /// <param name="modulePath">
        /// Relative or absolute path to the AgentLib native module
        /// </param>
        /// <returns> 0 if success, -1 if failed </returns>
        public int Init(string modulePath)
        {
            // Each call loads a fresh set of native entry points and replaces any earlier
            // instance, so calling Init twice rebinds rather than reusing the first module handle.
            _nativeDelegates = new NativeDelegates(modulePath);
            return _nativeDelegates.init();
        }

        /// <summary>
        /// Initialize an instance of AgentLib with a set of log configurations.
        /// </summary>
        /// <param name="enableLogging">true if you want logging enabled; false otherwise.</param>
        /// <param name="logDir">Preferred log directory. You must ensure the process has read / write permissions for this directory.</param>
        /// <param name="logLevel">Preferred log level for AgentLib log files.</param>
        /// <param name="modulePath">
        /// Relative or absolute path to the AgentLib native module
        /// </param>
        /// <returns> 0 if success, -1 if failed </returns>
        public int InitWithOptions(bool enableLogging, string logDir, string logLevel, string modulePath)
        {
            // The delegates are stored before the native init runs, so even if init_with_options
            // returns -1 the other members no longer throw the not-initialized exception.
            _nativeDelegates = new NativeDelegates(modulePath);

            // Both strings are copied into unmanaged UTF-8 memory owned by this method; the native
            // side only borrows them for the duration of the call.
            var logDirNative = NativeUtf8FromString(logDir);
            var logLevelNative = NativeUtf8FromString(logLevel);
            try
            {
                return _nativeDelegates.init_with_options(enableLogging, logDirNative, logLevelNative);
            }
            finally
            {
                // Freed in finally so the unmanaged copies are released on both success and
                // exception; the native library must not keep these pointers after returning.
                Marshal.FreeHGlobal(logDirNative);
                Marshal.FreeHGlobal(logLevelNative);
            }
        }

        /// <summary>
        /// Allows for the dynamic alteration of log settings
        /// </summary>
        /// <param name="enableLogging">true to enable agent logging; false otherwise.</param>
        /// <param name="logLevel">Specifies the log level.</param>
        /// <returns>Returns 0 if the settings were changed successfully; -1 otherwise.</returns>
        /// <exception cref="AgentLibException">
        /// Thrown when this method is called without initializing the AgentLib via Init or InitWithOptions or when
        /// AgentLib throws an exception internally.
        /// </exception>
        public int ChangeLogSettings(bool enableLogging, string logLevel)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("ChangeLogSettings called before AgentLib Bindings were successfully initialized.");
            }

            // Same ownership rule as InitWithOptions: the UTF-8 copy lives only until the native
            // call returns.
            var logLevelNative = NativeUtf8FromString(logLevel);
            try
            {
                return _nativeDelegates.change_log_settings(enableLogging, logLevelNative);
            }
            finally
            {
                Marshal.FreeHGlobal(logLevelNative);
            }
        }

        /// <summary>
        /// Feed an input to AgentLib and have it evaluated against a rule.
        /// </summary>
        /// <param name="input">The input you want AgentLib to evaluate.</param>
        /// <param name="inputType">The input type.</param>
        /// <param name="ruleSet">The rule(s) you want to slate for the evaluation.</param>
        /// <param name="options">Options on how you want the input to be evaluated.</param>
        /// <param name="resultSize">The length of the result char ptr. You will not have access to the length outside of AgentLib.</param>
        /// <param name="result">Points to a char* that holds the golang marshaled byte array which is a `[]EvalResult`.</param>
        /// <returns>-1 on error.</returns>
        /// <exception cref="AgentLibException">Thrown when AgentLib encounters an internal exception.</exception>
        public int EvaluateInput(string input, InputType inputType, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("EvaluateInput called before AgentLib Bindings were successfully initialized.");
            }

            // The input copy is freed after the call, but the result pointer handed back is native
            // memory that the caller must later release with FreeEvalResult.
            var inputNative = NativeUtf8FromString(input);
            try
            {
                return _nativeDelegates.evaluate_input(inputNative, inputType, ruleSet, options, out resultSize, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(inputNative);
            }
        }

        /// <summary>
        /// Feed a header key value pair as input to AgentLib to have the value tested as the HeaderValue input type.
        /// </summary>
        /// <param name="headerName">The name of the input.</param>
        /// <param name="headerValue">The value of the input.</param>
        /// <param name="ruleSet">The rule(s) you want to slate for the evaluation.</param>
        /// <param name="options">Options on how you want the input to be evaluated.</param>
        /// <param name="resultSize">The length of the result char ptr. You will not have access to the length outside of AgentLib.</param>
        /// <param name="result">Points to a char* that holds the golang marshaled byte array which is a `[]EvalResult`.</param>
        /// <returns>-1 on error.</returns>
        /// <exception cref="AgentLibException">Thrown when AgentLib encounters an internal exception.</exception>
        public int EvaluateHeaderInput(string headerName, string headerValue, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("EvaluateHeaderInput called before AgentLib Bindings were successfully initialized.");
            }

            // Both header strings are converted before the try block; if the second conversion
            // throws, the first allocation is not covered by the finally.
            var headerNameNative = NativeUtf8FromString(headerName);
            var headerValueNative = NativeUtf8FromString(headerValue);
            try
            {
                return _nativeDelegates.evaluate_header_input(headerNameNative, headerValueNative, ruleSet, options, out resultSize, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(headerNameNative);
                Marshal.FreeHGlobal(headerValueNative);
            }
        }

        /// <summary>
        /// Enqueue a buffer of EvaluateInputBatchItems IN NATIVE MEMORY. This will be executed async every 10ms or when the async queue reaches 100 input items.
        /// </summary>
        /// <param name="buffer">Buffer of concatenated binary structure EvaluateInputBatchItem.</param>
        /// <param name="bufferSize">The size of the nativebuffer in bytes.</param>
        /// <param name="resultSize">The length of the result char ptr. You will not have access to the length outside of AgentLib.</param>
        /// <param name="result">Points to a char* that holds the golang marshaled byte array which is a `[]EvalResult`.</param>
        /// <returns>-1 on error.</returns>
        /// <exception cref="AgentLibException">Thrown when AgentLib encounters an internal exception.</exception>
        public int EvaluateInputBatch(nint buffer, uint bufferSize, out nuint resultSize, out nint result)
        {
            // Locals captured by the local function, because out parameters cannot be assigned
            // from inside a lambda or local function that runs on another task.
            nuint batchResultSize = 0;
            nint batchResult = 0;

            void EnqueueInputBatch()
            {
                int Status;
                // A status of -2 means the native queue is at capacity; the call is retried every
                // millisecond until it returns something else, with no upper bound on attempts.
                while ((Status = _nativeDelegates!.evaluate_input_batch(buffer, bufferSize, out batchResultSize, out batchResult)) == -2)
                {
                    // Slow down a little if we hit a capacity issue
                    System.Threading.Thread.Sleep(1);
                }

                // Only -1 is treated as failure; any other non -2 status falls through and the
                // method reports 0.
                if (Status == -1)
                {
                    throw new AgentLibException("Exception!");
                }
            }

            // Checked before the task starts; the null-forgiving access in the local function
            // relies on this check having passed.
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("EvaluateInputBatch called before AgentLib Bindings were successfully initialized.");
            }

            // The native call and its retry loop run on a pool thread, but GetResult blocks the caller
            // until it finishes, so the method stays synchronous. An AgentLibException thrown
            // inside surfaces here unwrapped.
            var task = new System.Threading.Tasks.Task(() => EnqueueInputBatch());
            task.Start();
            task.GetAwaiter().GetResult();

            // Only valid after GetResult returns, which guarantees the task has written both captured
            // values.
            resultSize = batchResultSize;
            result = batchResult;
            // Always 0 on return; failures reach the caller as exceptions, not as -1.
            return 0;
        }

        /// <summary>
        /// Enqueue a buffer of BatchRequests IN NATIVE MEMORY. This will be executed async every 10ms or when the
        /// async queue reaches 100 input items.
        /// </summary>
        /// <param name="buffer">Buffer of concatenated binary structure BatchRequest.</param>
        /// <param name="bufferSize">The size of the nativebuffer in bytes.</param>
        /// <param name="resultSize">The length of the result char ptr. You will not have access to the length outside of AgentLib.</param>
        /// <param name="result">Points to a char* that holds the golang marshaled byte array which is a `[]EvalResult`.</param>
        /// <returns>-1 on error.</returns>
        /// <exception cref="AgentLibException">Thrown when AgentLib encounters an internal exception.</exception>
        public int EvaluateGroupedBatch(nint buffer, uint bufferSize, out nuint resultSize, out nint result)
        {
            // Captured by the local function so the out values can be copied back once the task
            // completes.
            nuint batchResultSize = 0;
            nint batchResult = 0;

            void EvaluateGroupedBatch()
            {
                int Status;
                // Same back-pressure protocol as EvaluateInputBatch: -2 means retry after a 1 ms
                // sleep.
                while ((Status = _nativeDelegates!.evaluate_grouped_batch(buffer, bufferSize, out batchResultSize, out batchResult)) == -2)
                {
                    // Slow down a little if we hit a capacity issue.
                    System.Threading.Thread.Sleep(1);
                }

                if (Status == -1)
                {
                    throw new AgentLibException("Exception!");
                }
            }

            if (_nativeDelegates == null)
            {
                throw new AgentLibException("EvaluateGroupedBatch called before AgentLib Bindings were successfully initialized.");
            }

            // Runs on a pool thread and is awaited synchronously; errors arrive unwrapped as
            // thrown.
            var task = new System.Threading.Tasks.Task(() => EvaluateGroupedBatch());
            task.Start();
            task.GetAwaiter().GetResult();
            resultSize = batchResultSize;
            result = batchResult;
            return 0;
        }

        /// <summary>
        /// Check a sql query for sql injection. this scans the query, identifies string, numeric or boolean literals and
        /// checks them against modified FIND614 query string manual detections.
        /// </summary>
        /// <param name="inputIndex">The starting index of the tainted user input in the query.</param>
        /// <param name="inputLength">The length of the tainted user input in the query.</param>
        /// <param name="dbType">The dialect of database to consider when scanning for sql literals.</param>
        /// <param name="sqlQuery">The sql query to test against agentlib.</param>
        /// <param name="result">Points to a char* that holds the golang marshaled byte array which is a checkQueryResultWire (see checkQuery pkg).</param>
        /// <returns>-1 on error.</returns>
        public int CheckSqlInjectionQuery(int inputIndex, int inputLength, DatabaseType dbType, string sqlQuery, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("CheckSqlInjectionQuery called before AgentLib Bindings were successfully initialized.");
            }

            var sqlQueryNative = NativeUtf8FromString(sqlQuery);
            try
            {
                // The result points to native memory that must be released through
                // FreeCheckQuerySinkResult.
                return _nativeDelegates.check_sql_injection_query(inputIndex, inputLength, dbType, sqlQueryNative, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(sqlQueryNative);
            }
        }

        /// <summary>
        /// Check a cmd text query for command injection. this scans the query, identifies commands and operators and checks for
        /// the location of the tainted input.
        /// </summary>
        /// <param name="inputIndex">The starting index of the tainted user input in the command.</param>
        /// <param name="inputLength">The length of the tainted user input in the command.</param>
        /// <param name="cmdText">The command text to test against agentlib.</param>
        /// <param name="result">Points to a char* that holds the golang marshaled byte array which is a checkCmdResultWire (see checkQuery pkg).</param>
        /// <returns>-1 on error.</returns>
        public int CheckCmdInjectionQuery(int inputIndex, int inputLength, string cmdText, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("CheckCmdInjectionQuery called before AgentLib Bindings were successfully initialized.");
            }

            var cmdTextNative = NativeUtf8FromString(cmdText);
            try
            {
                // The returned result is native memory and must be released with
                // FreeCheckQuerySinkResult.
                return _nativeDelegates.check_cmd_injection_query(inputIndex, inputLength, cmdTextNative, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(cmdTextNative);
            }
        }

        /// <summary>
        /// Returns the native 64-bit index unchanged, with no translation of sentinel values.
        /// </summary>
        public long GetIndexOfChainedCommand(string cmdText)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("GetIndexOfChainedCommand called before AgentLib Bindings were successfully initialized.");
            }

            var cmdTextNative = NativeUtf8FromString(cmdText);
            try
            {
                return _nativeDelegates.get_index_of_chained_command(cmdTextNative);
            }
            finally
            {
                Marshal.FreeHGlobal(cmdTextNative);
            }
        }

        /// <summary>
        /// The native bool is marshalled as a single byte; see the delegate declaration.
        /// </summary>
        public bool DoesCommandContainDangerousPath(string cmdText)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("DoesCommandContainDangerousPath called before AgentLib Bindings were successfully initialized.");
            }

            var cmdTextNative = NativeUtf8FromString(cmdText);
            try
            {
                return _nativeDelegates.does_command_contain_dangerous_path(cmdTextNative);
            }
            finally
            {
                Marshal.FreeHGlobal(cmdTextNative);
            }
        }

        /// <summary>
        /// isCustomCode is passed through as a one-byte native bool.
        /// </summary>
        public bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("DoesFilePathBypassSecurity called before AgentLib Bindings were successfully initialized.");
            }

            var pathTextNative = NativeUtf8FromString(pathText);
            try
            {
                return _nativeDelegates.does_file_path_bypass_security(pathTextNative, isCustomCode);
            }
            finally
            {
                Marshal.FreeHGlobal(pathTextNative);
            }
        }

        /// <summary>
        /// Retrieve the last error.
        /// </summary>
        /// <returns> Returns whichever error occurred last in AgentLib instance; null if no error occurred. </returns>
        public NativeError? LastErrorMessage()
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("LastErrorMessage called before AgentLib Bindings were successfully initialized.");
            }

            // A length of zero means no error has been recorded, so null is returned without
            // reading the buffers.
            var messageBufferLen = _nativeDelegates.last_error_message_length();
            if (messageBufferLen == 0)
            {
                return null;
            }

            var stackBufferLen = _nativeDelegates.last_error_stack_length();
            // Buffers are sized from the reported lengths; the lengths and the message read are
            // separate native calls, so the error could change between them.
            var messageBuffer = new byte[messageBufferLen];
            var stackBuffer = new byte[stackBufferLen];
            // The returned value is the number of message bytes written, and only that many bytes
            // are decoded.
            var messageLen = _nativeDelegates.last_error_message(messageBuffer, messageBuffer.Length, stackBuffer, stackBuffer.Length);
            if (messageLen <= 0)
            {
                throw new Exception($"Failed to get ErrorMessage, messageLength: {messageLen}");
            }

            // Drops a single trailing NUL if present so it does not appear in the string. Example:
            // a stack length of 5 ending in 0 decodes 4 bytes.
            var count = stackBufferLen > 0 && stackBuffer[stackBufferLen - 1] == 0 ?
                stackBufferLen - 1 :
                stackBufferLen;
            return new NativeError
            {
                Message = Encoding.UTF8.GetString(messageBuffer, 0, messageLen),
                StackTrace = Encoding.UTF8.GetString(stackBuffer, 0, count)
            };
        }

        /// <summary>
        /// Free an eval result that is produced by EvaluateInput.
        /// </summary>
        /// <param name="result">The eval result.</param>
        public void FreeEvalResult(nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("FreeEvalResult called before AgentLib Bindings were successfully initialized.");
            }
            // The pointer is handed to native code as it is; it must come from EvaluateInput or
            // EvaluateHeaderInput and must be freed only once.
            _nativeDelegates.free_eval_result(result);
        }

        /// <summary>
        /// Free a batch result.
        /// </summary>
        /// <param name="result">The batch result.</param>
        public void FreeBatchResult(nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("FreeBatchResult called before AgentLib Bindings were successfully initialized.");
            }
            // Intended for results of EvaluateInputBatch or EvaluateGroupedBatch.
            _nativeDelegates.free_batch_result(result);
        }

        public void FreeCheckQuerySinkResult(nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("FreeCheckQuerySinkResult called before AgentLib Bindings were successfully initialized.");
            }
            // Releases results produced by CheckSqlInjectionQuery or CheckCmdInjectionQuery.
            _nativeDelegates.free_check_query_sink_result(result);
        }
    }
}
