/*
 * Managed front end to a native agent module. Init or InitWithOptions loads the module's exports
 * into a NativeDelegates instance, and every other method forwards to that instance. Each string
 * argument becomes a native buffer through NativeUtf8FromString and is passed by pointer. The
 * buffer is released with Marshal.FreeHGlobal in a finally block, so it is freed whether the
 * native call returns or throws. Every method except the two initializers throws AgentLibException
 * while no module has been loaded. Result pointers returned through out parameters are not freed
 * here; the three Free methods pass such pointers back to the module.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Telrario.AgentLib
{
    public partial class Bindings
    {
        /// <summary>
        /// Null until an Init call builds the delegate table. The guard in every other method tests
        /// only this field, not the status code the native initializer returned.
        /// </summary>
        private NativeDelegates _nativeDelegates;

        public int Init(string modulePath)
        {
            // Each Init call replaces any earlier table. The field is set before the native init
            // runs, so later guards pass even when init returns a failure code.
            _nativeDelegates = new NativeDelegates(modulePath);
            // The native status code is returned unchanged; nothing here interprets it.
            return _nativeDelegates.init();
        }

        public int InitWithOptions(bool enableLogging, string logDir, string logLevel, string modulePath)
        {
            _nativeDelegates = new NativeDelegates(modulePath);
            // logDir and logLevel become two separate native buffers, and the finally block below
            // releases both.
            var nativeLogDir = NativeUtf8FromString(logDir);
            var nativeLogLevel = NativeUtf8FromString(logLevel);
            try
            {
                return _nativeDelegates.init_with_options(enableLogging, nativeLogDir, nativeLogLevel);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeLogDir);
                Marshal.FreeHGlobal(nativeLogLevel);
            }
        }

        public int ChangeLogSettings(bool enableLogging, string logLevel)
        {
            // This is the same guard every method after initialization uses: it checks only that a
            // module was loaded.
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("ChangeLogSettings called before AgentLib Bindings were successfully initialized.");
            }
            var nativeLogLevel = NativeUtf8FromString(logLevel);
            try
            {
                return _nativeDelegates.change_log_settings(enableLogging, nativeLogLevel);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeLogLevel);
            }
        }

        /// <summary>
        /// On return, resultSize and result hold what evaluate_input wrote. result points at native
        /// memory that this method does not release.
        /// </summary>
        public int EvaluateInput(string input, InputType inputType, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("EvaluateInput called before AgentLib Bindings were successfully initialized.");
            }

            var nativeValue = NativeUtf8FromString(input);
            try
            {
                return _nativeDelegates.evaluate_input(nativeValue, inputType, ruleSet, options, out resultSize, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeValue);
            }
        }

        public int EvaluateHeaderInput(string headerName, string headerValue, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("EvaluateHeaderInput called before AgentLib Bindings were successfully initialized.");
            }

            // Both header strings are converted before the try, and both are freed after the call.
            var nativeName = NativeUtf8FromString(headerName);
            var nativeValue = NativeUtf8FromString(headerValue);
            try
            {
                return _nativeDelegates.evaluate_header_input(nativeName, nativeValue, ruleSet, options, out resultSize, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeName);
                Marshal.FreeHGlobal(nativeValue);
            }
        }
        /// <summary>
        /// inputIndex and inputLength reach the native check untouched; nothing here compares them
        /// with the length of sqlQuery.
        /// </summary>
        public int CheckSqlInjectionQuery(int inputIndex, int inputLength, DatabaseType dbType, String sqlQuery, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("CheckSqlInjectionQuery called before AgentLib Bindings were successfully initialized.");
            }

            var nativeValue = NativeUtf8FromString(sqlQuery);
            try
            {
                return _nativeDelegates.check_sql_injection_query(inputIndex, inputLength, dbType, nativeValue, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeValue);
            }
        }

        /// <summary>
        /// The same pass-through applies as for the SQL check, but without a database type.
        /// </summary>
        public int CheckCmdInjectionQuery(int inputIndex, int inputLength, String cmdText, out nint result)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("CheckCmdInjectionQuery called before AgentLib Bindings were successfully initialized.");
            }

            var nativeValue = NativeUtf8FromString(cmdText);
            try
            {
                return _nativeDelegates.check_cmd_injection_query(inputIndex, inputLength, nativeValue, out result);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeValue);
            }
        }

        /// <summary>
        /// Returns the 64-bit value from the module without interpreting it.
        /// </summary>
        public long GetIndexOfChainedCommand(string cmdText)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("GetIndexOfChainedCommand called before AgentLib Bindings were successfully initialized.");
            }

            var nativeValue = NativeUtf8FromString(cmdText);
            try
            {
                return _nativeDelegates.get_index_of_chained_command(nativeValue);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeValue);
            }
        }

        /// <summary>
        /// The bool comes back through a one-byte marshalled return, as declared on the delegate
        /// type in NativeDelegates.
        /// </summary>
        public bool DoesCommandContainDangerousPath(string cmdText)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("DoesCommandContainDangerousPath called before AgentLib Bindings were successfully initialized.");
            }

            var nativeValue = NativeUtf8FromString(cmdText);
            try
            {
                return _nativeDelegates.does_command_contain_dangerous_path(nativeValue);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeValue);
            }
        }
        /// <summary>
        /// isCustomCode is passed to the module as a one-byte value, alongside the converted path
        /// buffer.
        /// </summary>
        public bool DoesFilePathBypassSecurity(string pathText, bool isCustomCode)
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("DoesFilePathBypassSecurity called before AgentLib Bindings were successfully initialized.");
            }

            var nativeValue = NativeUtf8FromString(pathText);
            try
            {
                return _nativeDelegates.does_file_path_bypass_security(nativeValue, isCustomCode);
            }
            finally
            {
                Marshal.FreeHGlobal(nativeValue);
            }
        }

        /// <summary>
        /// Reads the module's last error in two steps: first both lengths, then a single copy into
        /// buffers of exactly those sizes. A message length of zero means no error is recorded and
        /// returns null without reading the stack length.
        /// </summary>
        public NativeError LastErrorMessage()
        {
            if (_nativeDelegates == null)
            {
                throw new AgentLibException("LastErrorMessage called before AgentLib Bindings were successfully initialized.");
            }

            var messageLength = _nativeDelegates.last_error_message_length();
            if (messageLength == 0)
            {
                return null;
            }

            // A stack length of zero gives an empty buffer and therefore an empty StackTrace
            // string.
            var stackLength = _nativeDelegates.last_error_stack_length();
            var messageBuffer = new byte[messageLength];
            var stackBuffer = new byte[stackLength];
            // The module fills both arrays and returns the number of message bytes it wrote. Only
            // that many bytes are decoded below, even if the buffer is larger.
            var writtenLength = _nativeDelegates.last_error_message(messageBuffer, messageBuffer.Length, stackBuffer, stackBuffer.Length);
            if (writtenLength <= 0)
            {
                // This failure raises a plain Exception, not AgentLibException, carrying the
                // returned count.
                throw new Exception(string.Format("Failed to get ErrorMessage, messageLength: {0}", writtenLength));
            }

            // Drops one trailing NUL from the stack text. With stackLength 6 and stackBuffer[5] ==
            // 0, five bytes are decoded; if the last byte is nonzero, all six are kept.
            var stackTextLength = stackLength > 0 && stackBuffer[stackLength - 1] == 0 ? stackLength - 1 : stackLength;

            return new NativeError
            {
                Message = Encoding.UTF8.GetString(messageBuffer, 0, writtenLength),
                StackTrace = Encoding.UTF8.GetString(stackBuffer, 0, stackTextLength)
            };
        }


        /// <summary>
        /// Hands the pointer straight to the module without checking it for zero. The ternary is
        /// the same null guard the other methods use.
        /// </summary>
        public void FreeEvalResult(nint result)
        {
            if ((_nativeDelegates == null ? 0 : 1) == 0)
            {
                throw new AgentLibException("FreeEvalResult called before AgentLib Bindings were successfully initialized.");
            }

            _nativeDelegates.free_eval_result(result);
        }

        /// <summary>
        /// Same pass-through as FreeEvalResult, for batch results.
        /// </summary>
        public void FreeBatchResult(nint result)
        {
            if ((_nativeDelegates == null ? 0 : 1) == 0)
            {
                throw new AgentLibException("FreeBatchResult called before AgentLib Bindings were successfully initialized.");
            }

            _nativeDelegates.free_batch_result(result);
        }

        /// <summary>
        /// Same pass-through, for the pointers returned by the SQL and command injection checks.
        /// </summary>
        public void FreeCheckQuerySinkResult(nint result)
        {
            if ((_nativeDelegates == null ? 0 : 1) == 0)
            {
                throw new AgentLibException("FreeCheckQuerySinkResult called before AgentLib Bindings were successfully initialized.");
            }

            _nativeDelegates.free_check_query_sink_result(result);
        }
    }
}
