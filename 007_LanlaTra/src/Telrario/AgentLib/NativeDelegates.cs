/*
 * Binds the exported functions of one native module to typed delegates. Each delegate is exposed
 * through a public method of the same snake_case name that forwards its arguments unchanged. The
 * constructor resolves every export by name once, and nothing is looked up again afterwards.
 * Strings arrive as pointers the caller has already marshalled, and results leave as native
 * pointers and sizes. Error text comes in two steps: first ask for the message and stack lengths,
 * then copy into buffers of those lengths.
 */
using System;
using System.Runtime.InteropServices;

namespace Telrario.AgentLib
{
    /// <summary>
    /// Wrapper around the Native libraries exported functions
    /// </summary>
    public class NativeDelegates
    {
        /// <summary>
        /// Each private delegate type mirrors one native export's signature, so its parameter and
        /// return types decide how values cross the boundary; each matching readonly field is set
        /// once in the constructor.
        /// </summary>
        private delegate int InitDelegate();

        private readonly InitDelegate _init;

        /// <summary>
        /// logDir and logLevel point to native UTF-8 strings that Bindings allocates and frees
        /// right after the call, so they are valid only during it. enableLogging has no MarshalAs,
        /// so it crosses as the default four-byte Win32 BOOL, unlike the one-byte bools below.
        /// </summary>
        private delegate int InitWithOptionsDelegate(
            bool enableLogging,
            IntPtr logDir,
            IntPtr logLevel
        );

        private readonly InitWithOptionsDelegate _init_with_options;

        private delegate int ChangeLogSettingsDelegate(
            bool enableLogging,
            IntPtr logLevel);

        private readonly ChangeLogSettingsDelegate _change_log_settings;

        /// <summary>
        /// result receives a native char* held by the module and resultSize its byte length;
        /// Bindings exposes free_eval_result for releasing it.
        /// </summary>
        private delegate int EvaluateInputDelegate(
            IntPtr input,
            InputType inputType,
            RuleTypes ruleSet,
            EvalOptions options,
            out UIntPtr resultSize,
            out IntPtr result // char*
        );

        private readonly EvaluateInputDelegate _evaluate_input;

        /// <summary>
        /// Same result contract as evaluate_input, with name and value passed as two separate UTF-8
        /// pointers.
        /// </summary>
        private delegate int EvaluateHeaderInputDelegate(
            IntPtr headerName,
            IntPtr headerValue,
            RuleTypes ruleSet,
            EvalOptions options,
            out UIntPtr resultSize,
            out IntPtr result // char*
        );

        private readonly EvaluateHeaderInputDelegate _evaluate_header_input;

        // Here we provide size of the buffer input because that's what the C-binary interface is expecting when we eventually call the native method
        // it will be looking somewhere to free memory, should we overrun this memory we should have caused a page fault, however should we call this
        // delegate with a size bigger than what the caller of this code has allocated then we will access memory in unpredictable ways
        // therefore we annotate/label the input param's memory space with, it's size in bytes.
        private delegate int EvaluateInputBatchDelegate(
            IntPtr buffer,
            [MarshalAs(UnmanagedType.U4)] uint bufferSize, // uint is 32bits, platform independent. "ulong would be an Int64"
            out UIntPtr resultSize, // See above.
            out IntPtr result // char*
        );

        /// <summary>
        /// Bindings calls this in a loop. A return of -2 makes it sleep 1 ms and retry, -1 becomes
        /// an AgentLibException, and any other value ends the loop with resultSize and result taken
        /// as the batch output.
        /// </summary>
        private readonly EvaluateInputBatchDelegate _evaluate_input_batch;

        /// <summary>
        /// Same shape as the input-batch delegate, including the four-byte bufferSize and the -2
        /// retry handling in Bindings.
        /// </summary>
        private delegate int EvaluateGroupedBatchDelegate(
            IntPtr buffer,
            [MarshalAs(UnmanagedType.U4)] uint bufferSize,
            out UIntPtr resultSize,
            out IntPtr result
        );

        private readonly EvaluateGroupedBatchDelegate _evaluate_grouped_batch;

        /// <summary>
        /// inputIndex and inputLength locate the tainted span inside the query text, and dbType
        /// selects the dialect; result comes back with no accompanying size.
        /// </summary>
        private delegate int CheckSqlQueryInjectionDelegate(
            int inputIndex,
            int inputLength,
            DatabaseType dbType,
            IntPtr sqlQuery,
            out IntPtr result // char*
        );

        private readonly CheckSqlQueryInjectionDelegate _check_sql_injection_query;

        private delegate int CheckCmdInjectionQueryDelegate(
            int inputIndex,
            int inputLength,
            IntPtr cmdText,
            out IntPtr result // char*
        );

        private readonly CheckCmdInjectionQueryDelegate _check_cmd_injection_query;

        /// <summary>
        /// Int64 crosses as a 64-bit integer on every platform, and Bindings returns it as a long
        /// unchanged.
        /// </summary>
        private delegate Int64 GetIndexOfChainedCommandDelegate(
            IntPtr cmdText
        );

        private readonly GetIndexOfChainedCommandDelegate _get_index_of_chained_command;

        /// <summary>
        /// I1 makes the return a single byte instead of the default four-byte BOOL, so only that
        /// byte is read as the bool.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool DoesCommandContainDangerousPathDelegate(
            IntPtr cmdText
        );

        private readonly DoesCommandContainDangerousPathDelegate _does_command_contain_dangerous_path;

        /// <summary>
        /// Both the return value and isCustomCode cross as one byte each.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool DoesFilePathBypassSecurityDelegate(
            IntPtr cmdText,
            [MarshalAs(UnmanagedType.I1)] bool isCustomCode
        );

        private readonly DoesFilePathBypassSecurityDelegate _does_file_path_bypass_security;

        /// <summary>
        /// Bindings calls this first and treats 0 as no pending error, skipping the stack query and
        /// the copy entirely.
        /// </summary>
        private delegate int LastErrorMessageLengthDelegate();

        private readonly LastErrorMessageLengthDelegate _last_error_message_length;

        /// <summary>
        /// May be 0, in which case Bindings allocates an empty stack buffer and returns an empty
        /// trace.
        /// </summary>
        private delegate int LastErrorStackLengthDelegate();

        private readonly LastErrorStackLengthDelegate _last_error_stack_length;

        /// <summary>
        /// Each byte[] is passed as a pointer to the array's data for the call, with its length
        /// alongside. Bindings sizes both arrays from the two length queries and reads the return
        /// as the number of message bytes written, treating 0 or less as failure. Example: lengths
        /// 12 and 40 give 12- and 40-byte buffers; if stack byte 39 is 0, only 39 stack bytes are
        /// decoded.
        /// </summary>
        private delegate int LastErrorMessageDelegate(
            [MarshalAs(UnmanagedType.LPArray)] byte[] messageBuffer,
            int messageLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] stackBuffer,
            int stackLength
        );

        private readonly LastErrorMessageDelegate _last_error_message;

        /// <summary>
        /// Each free export takes a pointer the module returned earlier and releases it on the
        /// native side; Bindings forwards it untouched.
        /// </summary>
        private delegate void FreeEvalResultDelegate(IntPtr result);

        private readonly FreeEvalResultDelegate _free_eval_result;

        private delegate void FreeBatchResultDelegate(IntPtr result);

        private readonly FreeBatchResultDelegate _free_batch_result;

        private delegate void FreeCheckQuerySinkResultDelegate(IntPtr result);

        private readonly FreeCheckQuerySinkResultDelegate _free_check_query_sink_result;

        /// <summary>
        /// Resolves all eighteen exports through AgentLibExportsHelper by their exact native names.
        /// A renamed export changes only its string here, while a changed native signature also
        /// needs its delegate type updated.
        /// </summary>
        public NativeDelegates(string modulePath)
        {
            var exportsHelper = new AgentLibExportsHelper(modulePath);
            _init = exportsHelper.GetExportedMethodPointer<InitDelegate>("init");
            _init_with_options = exportsHelper.GetExportedMethodPointer<InitWithOptionsDelegate>("init_with_options");
            _change_log_settings = exportsHelper.GetExportedMethodPointer<ChangeLogSettingsDelegate>("change_log_settings");
            _evaluate_input = exportsHelper.GetExportedMethodPointer<EvaluateInputDelegate>("evaluate_input");
            _evaluate_header_input = exportsHelper.GetExportedMethodPointer<EvaluateHeaderInputDelegate>("evaluate_header_input");
            _evaluate_input_batch = exportsHelper.GetExportedMethodPointer<EvaluateInputBatchDelegate>("evaluate_input_batch");
            _evaluate_grouped_batch = exportsHelper.GetExportedMethodPointer<EvaluateGroupedBatchDelegate>("evaluate_grouped_batch");
            _check_sql_injection_query = exportsHelper.GetExportedMethodPointer<CheckSqlQueryInjectionDelegate>("check_sql_injection_query");
            _check_cmd_injection_query = exportsHelper.GetExportedMethodPointer<CheckCmdInjectionQueryDelegate>("check_cmd_injection_query");
            _get_index_of_chained_command = exportsHelper.GetExportedMethodPointer<GetIndexOfChainedCommandDelegate>("get_index_of_chained_command");
            _does_command_contain_dangerous_path = exportsHelper.GetExportedMethodPointer<DoesCommandContainDangerousPathDelegate>("does_command_contain_dangerous_path");
            _does_file_path_bypass_security = exportsHelper.GetExportedMethodPointer<DoesFilePathBypassSecurityDelegate>("does_file_path_bypass_security");
            _last_error_message_length = exportsHelper.GetExportedMethodPointer<LastErrorMessageLengthDelegate>("last_error_message_length");
            _last_error_stack_length = exportsHelper.GetExportedMethodPointer<LastErrorStackLengthDelegate>("last_error_stack_length");
            _last_error_message = exportsHelper.GetExportedMethodPointer<LastErrorMessageDelegate>("last_error_message");
            _free_eval_result = exportsHelper.GetExportedMethodPointer<FreeEvalResultDelegate>("free_eval_result");
            _free_batch_result = exportsHelper.GetExportedMethodPointer<FreeBatchResultDelegate>("free_batch_result");
            _free_check_query_sink_result = exportsHelper.GetExportedMethodPointer<FreeCheckQuerySinkResultDelegate>("free_check_query_sink_result");
        }

        /// <summary>
        /// Each public method below is a direct pass-through with no null or range checks; Bindings
        /// does the initialization checks and string memory handling.
        /// </summary>
        public int init() => _init();

        public int init_with_options(bool enableLogging, IntPtr logDir, IntPtr logLevel)
        {
            return _init_with_options(enableLogging, logDir, logLevel);
        }

        public int change_log_settings(bool enableLogging, IntPtr logLevel)
        {
            return _change_log_settings(enableLogging, logLevel);
        }

        public int evaluate_input(IntPtr input, InputType inputType, RuleTypes ruleSet, EvalOptions options, out UIntPtr resultSize, out IntPtr result)
        {
            return _evaluate_input(input, inputType, ruleSet, options, out resultSize, out result);
        }

        public int evaluate_header_input(IntPtr headerName, IntPtr headerValue, RuleTypes ruleSet, EvalOptions options, out UIntPtr resultSize, out IntPtr result)
        {
            return _evaluate_header_input(headerName, headerValue, ruleSet, options, out resultSize, out result);
        }

        public int evaluate_input_batch(IntPtr buffer, uint bufferSize, out UIntPtr resultSize, out IntPtr result)
        {
            return _evaluate_input_batch(buffer, bufferSize, out resultSize, out result);
        }

        public int evaluate_grouped_batch(IntPtr buffer, uint bufferSize, out UIntPtr resultSize, out IntPtr result)
        {
            return _evaluate_grouped_batch(buffer, bufferSize, out resultSize, out result);
        }

        public int check_sql_injection_query(int inputIndex, int inputLength, DatabaseType dbType, IntPtr sqlQuery, out IntPtr result)
        {
            return _check_sql_injection_query(inputIndex, inputLength, dbType, sqlQuery, out result);
        }

        public int check_cmd_injection_query(int inputIndex, int inputLength, IntPtr cmdText, out IntPtr result)
        {
            return _check_cmd_injection_query(inputIndex, inputLength, cmdText, out result);
        }

        public Int64 get_index_of_chained_command(IntPtr cmdText)
        {
            return _get_index_of_chained_command(cmdText);
        }

        public bool does_command_contain_dangerous_path(IntPtr cmdText)
        {
            return _does_command_contain_dangerous_path(cmdText);
        }

        /// <summary>
        /// A MarshalAs on this managed wrapper's parameter does not change the call; the one-byte
        /// marshalling to native code comes from the delegate type's own attributes.
        /// </summary>
        public bool does_file_path_bypass_security(IntPtr cmdText, [MarshalAs(UnmanagedType.I1)] bool isCustomCode)
        {
            return _does_file_path_bypass_security(cmdText, isCustomCode);
        }

        public int last_error_message_length() => _last_error_message_length();

        public int last_error_stack_length() => _last_error_stack_length();

        /// <summary>
        /// byte arrays are blittable, so the marshaller pins them and the native writes into the
        /// buffers are visible to the caller after return.
        /// </summary>
        public int last_error_message(
            [MarshalAs(UnmanagedType.LPArray)] byte[] messageBuffer,
            int messageLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] stackBuffer,
            int stackLength
        )
        {
            return _last_error_message(messageBuffer, messageLength, stackBuffer, stackLength);
        }

        public void free_eval_result(IntPtr result)
        {
            _free_eval_result(result);
        }

        public void free_batch_result(IntPtr result)
        {
            _free_batch_result(result);
        }

        public void free_check_query_sink_result(IntPtr result)
        {
            _free_check_query_sink_result(result);
        }
    }
}
