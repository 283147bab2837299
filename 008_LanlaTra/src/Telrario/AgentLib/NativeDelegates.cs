/*
 * Resolves the native module's exported functions by name and exposes each one through a thin
 * public method that calls it with the same arguments. The constructor builds an
 * AgentLibExportsHelper for the module path and looks up all eighteen exports at once, storing
 * each as a readonly delegate of a private delegate type. No lookups happen after construction.
 * The private delegate types fix how arguments cross the boundary: strings arrive as pointers the
 * caller already prepared, enums pass as their integer values, and some parameters and returns
 * carry explicit MarshalAs sizes.
 */
using System;
using System.Runtime.InteropServices;

namespace Telrario.AgentLib
{
    public class NativeDelegates
    {
        /// <summary>
        /// Each field holds one resolved export. Because the fields are readonly, the set is fixed
        /// for the life of the instance, and a different module path needs a new instance.
        /// </summary>
        private readonly InitDelegate _init;

        private readonly InitWithOptionsDelegate _init_with_options;

        private readonly ChangeLogSettingsDelegate _change_log_settings;

        private readonly EvaluateInputDelegate _evaluate_input;

        private readonly EvaluateHeaderInputDelegate _evaluate_header_input;

        private readonly EvaluateInputBatchDelegate _evaluate_input_batch;

        private readonly EvaluateGroupedBatchDelegate _evaluate_grouped_batch;

        private readonly CheckSqlQueryInjectionDelegate _check_sql_injection_query;

        private readonly CheckCmdInjectionQueryDelegate _check_cmd_injection_query;

        private readonly GetIndexOfChainedCommandDelegate _get_index_of_chained_command;

        private readonly DoesCommandContainDangerousPathDelegate _does_command_contain_dangerous_path;

        private readonly DoesFilePathBypassSecurityDelegate _does_file_path_bypass_security;

        private readonly LastErrorMessageLengthDelegate _last_error_message_length;

        private readonly LastErrorStackLengthDelegate _last_error_stack_length;

        private readonly LastErrorMessageDelegate _last_error_message;

        private readonly FreeEvalResultDelegate _free_eval_result;

        private readonly FreeBatchResultDelegate _free_batch_result;

        private readonly FreeCheckQuerySinkResultDelegate _free_check_query_sink_result;

        public NativeDelegates(string modulePath)
        {
            // The helper is a local and is not kept; only the delegates it returns are stored.
            var helper = new AgentLibExportsHelper(modulePath);
            // Each string must name the export exactly as the module exports it. The generic
            // argument picks the delegate signature used for every later call through that field.
            _init = helper.GetExportedMethodPointer<InitDelegate>("init");
            _init_with_options = helper.GetExportedMethodPointer<InitWithOptionsDelegate>("init_with_options");
            _change_log_settings = helper.GetExportedMethodPointer<ChangeLogSettingsDelegate>("change_log_settings");
            _evaluate_input = helper.GetExportedMethodPointer<EvaluateInputDelegate>("evaluate_input");
            _evaluate_header_input = helper.GetExportedMethodPointer<EvaluateHeaderInputDelegate>("evaluate_header_input");
            _evaluate_input_batch = helper.GetExportedMethodPointer<EvaluateInputBatchDelegate>("evaluate_input_batch");
            _evaluate_grouped_batch = helper.GetExportedMethodPointer<EvaluateGroupedBatchDelegate>("evaluate_grouped_batch");
            _check_sql_injection_query = helper.GetExportedMethodPointer<CheckSqlQueryInjectionDelegate>("check_sql_injection_query");
            _check_cmd_injection_query = helper.GetExportedMethodPointer<CheckCmdInjectionQueryDelegate>("check_cmd_injection_query");
            _get_index_of_chained_command = helper.GetExportedMethodPointer<GetIndexOfChainedCommandDelegate>("get_index_of_chained_command");
            _does_command_contain_dangerous_path = helper.GetExportedMethodPointer<DoesCommandContainDangerousPathDelegate>("does_command_contain_dangerous_path");
            _does_file_path_bypass_security = helper.GetExportedMethodPointer<DoesFilePathBypassSecurityDelegate>("does_file_path_bypass_security");
            _last_error_message_length = helper.GetExportedMethodPointer<LastErrorMessageLengthDelegate>("last_error_message_length");
            _last_error_stack_length = helper.GetExportedMethodPointer<LastErrorStackLengthDelegate>("last_error_stack_length");
            _last_error_message = helper.GetExportedMethodPointer<LastErrorMessageDelegate>("last_error_message");
            _free_eval_result = helper.GetExportedMethodPointer<FreeEvalResultDelegate>("free_eval_result");
            _free_batch_result = helper.GetExportedMethodPointer<FreeBatchResultDelegate>("free_batch_result");
            _free_check_query_sink_result = helper.GetExportedMethodPointer<FreeCheckQuerySinkResultDelegate>("free_check_query_sink_result");
        }

        /// <summary>
        /// Every public wrapper below forwards to its delegate with no checks or conversions of its
        /// own.
        /// </summary>
        public int init()
        {
            return _init();
        }

        public int init_with_options(bool enableLogging, IntPtr logDir, IntPtr logLevel)
        {
            return _init_with_options(enableLogging, logDir, logLevel);
        }

        public int change_log_settings(bool enableLogging, IntPtr logLevel)
        {
            return _change_log_settings(enableLogging, logLevel);
        }

        /// <summary>
        /// resultSize is pointer-sized (nuint) and result is a raw pointer; the native side writes
        /// both through out parameters.
        /// </summary>
        public int evaluate_input(IntPtr input, InputType inputType, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out IntPtr result)
        {
            return _evaluate_input(input, inputType, ruleSet, options, out resultSize, out result);
        }

        public int evaluate_header_input(IntPtr headerName, IntPtr headerValue, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out IntPtr result)
        {
            return _evaluate_header_input(headerName, headerValue, ruleSet, options, out resultSize, out result);
        }

        /// <summary>
        /// The two batch calls take a raw buffer pointer and a size marshalled as a four-byte
        /// unsigned value. Like evaluate_input, they return a size and a pointer.
        /// </summary>
        public int evaluate_input_batch(IntPtr buffer, uint bufferSize, out nuint resultSize, out IntPtr result)
        {
            return _evaluate_input_batch(buffer, bufferSize, out resultSize, out result);
        }

        public int evaluate_grouped_batch(IntPtr buffer, uint bufferSize, out nuint resultSize, out IntPtr result)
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

        /// <summary>
        /// The return is a signed 64-bit value on every platform, because the delegate declares
        /// long.
        /// </summary>
        public long get_index_of_chained_command(IntPtr cmdText)
        {
            return _get_index_of_chained_command(cmdText);
        }

        public bool does_command_contain_dangerous_path(IntPtr cmdText)
        {
            return _does_command_contain_dangerous_path(cmdText);
        }
        /// <summary>
        /// The MarshalAs on this managed parameter has no marshalling effect here. The one-byte
        /// conversion is declared on the delegate type below.
        /// </summary>
        public bool does_file_path_bypass_security(IntPtr cmdText, [MarshalAs(UnmanagedType.I1)] bool isCustomCode)
        {
            return _does_file_path_bypass_security(cmdText, isCustomCode);
        }

        public int last_error_message_length()
        {
            return _last_error_message_length();
        }

        public int last_error_stack_length()
        {
            return _last_error_stack_length();
        }

        /// <summary>
        /// The arrays reach native code as pointers to their first element, and the lengths tell
        /// the module how many bytes each array can hold. Byte arrays are blittable, so what the
        /// module writes lands directly in the caller's arrays.
        /// </summary>
        public int last_error_message(
            [MarshalAs(UnmanagedType.LPArray)] byte[] messageBuffer,
            int messageLength,
            [MarshalAs(UnmanagedType.LPArray)] byte[] stackBuffer,
            int stackLength)
        {
            return _last_error_message(messageBuffer, messageLength, stackBuffer, stackLength);
        }

        /// <summary>
        /// The free wrappers return nothing, so the caller gets no status back from them.
        /// </summary>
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

        #region Delegate Type Definitions

        /// <summary>
        /// The runtime calls each export pointer through one of these types, so parameter order and
        /// sizes must match the native signatures.
        /// </summary>
        private delegate int InitDelegate();

        /// <summary>
        /// Without MarshalAs, the bool parameter here and in ChangeLogSettingsDelegate uses the
        /// default four-byte BOOL marshalling, unlike the one-byte bools further down.
        /// </summary>
        private delegate int InitWithOptionsDelegate(bool enableLogging, IntPtr logDir, IntPtr logLevel);

        private delegate int ChangeLogSettingsDelegate(bool enableLogging, IntPtr logLevel);

        /// <summary>
        /// Enum parameters marshal as their underlying integer type. The out parameters give the
        /// native side addresses to write the size and pointer into.
        /// </summary>
        private delegate int EvaluateInputDelegate(IntPtr input, InputType inputType, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out IntPtr result);

        private delegate int EvaluateHeaderInputDelegate(IntPtr headerName, IntPtr headerValue, RuleTypes ruleSet, EvalOptions options, out nuint resultSize, out IntPtr result);

        /// <summary>
        /// U4 fixes bufferSize at four bytes, matching the uint parameter.
        /// </summary>
        private delegate int EvaluateInputBatchDelegate(IntPtr buffer, [MarshalAs(UnmanagedType.U4)] uint bufferSize, out nuint resultSize, out IntPtr result);

        private delegate int EvaluateGroupedBatchDelegate(IntPtr buffer, [MarshalAs(UnmanagedType.U4)] uint bufferSize, out nuint resultSize, out IntPtr result);

        private delegate int CheckSqlQueryInjectionDelegate(int inputIndex, int inputLength, DatabaseType dbType, IntPtr sqlQuery, out IntPtr result);

        private delegate int CheckCmdInjectionQueryDelegate(int inputIndex, int inputLength, IntPtr cmdText, out IntPtr result);

        private delegate long GetIndexOfChainedCommandDelegate(IntPtr cmdText);

        /// <summary>
        /// The return is marshalled as one byte, and any nonzero byte reads as true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool DoesCommandContainDangerousPathDelegate(IntPtr cmdText);

        /// <summary>
        /// Both the return and isCustomCode cross as one-byte values.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        private delegate bool DoesFilePathBypassSecurityDelegate(IntPtr cmdText, [MarshalAs(UnmanagedType.I1)] bool isCustomCode);

        private delegate int LastErrorMessageLengthDelegate();

        private delegate int LastErrorStackLengthDelegate();

        /// <summary>
        /// Both buffers use LPArray marshalling, and each length argument is passed beside its
        /// array.
        /// </summary>
        private delegate int LastErrorMessageDelegate([MarshalAs(UnmanagedType.LPArray)] byte[] messageBuffer, int messageLength, [MarshalAs(UnmanagedType.LPArray)] byte[] stackBuffer, int stackLength);

        /// <summary>
        /// Each free delegate takes a single raw pointer and returns void.
        /// </summary>
        private delegate void FreeEvalResultDelegate(IntPtr result);

        private delegate void FreeBatchResultDelegate(IntPtr result);

        private delegate void FreeCheckQuerySinkResultDelegate(IntPtr result);

        #endregion Delegate Type Definitions
    }
}
