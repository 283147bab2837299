/*
 * P/Invoke declarations for the native telrario_c library. All of them use the C calling
 * convention and ExactSpelling, so each entry point is looked up by exactly the name written.
 * Strings cross as IntPtr to UTF-8 buffers that Bindings allocates and frees, and enums cross as
 * their underlying integer types. Variable results come back as out pointers released through the
 * matching free_ export, and failures are read through the last_error_ functions.
 */
using System;
using System.Runtime.InteropServices;

namespace Telrario.AgentLib
{
    /// <summary>
    /// Wraps calls to the native library exports
    /// </summary>
    public static class NativeExports
    {
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int init();

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int init_with_options(bool enableLogging, IntPtr logDir, IntPtr logLevel);

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int change_log_settings(bool enableLogging, IntPtr logLevel);

        /// <summary>
        /// On success, writes the record count to resultSize and a pointer to that many contiguous
        /// CEvalResult records to result. InputType, RuleType and EvalOptions go across as 64-bit
        /// values.
        /// </summary>
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int evaluate_input(IntPtr input, InputType inputType, RuleType ruleSet, EvalOptions options, out UIntPtr resultSize, out IntPtr result);

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int evaluate_header_input(IntPtr headerName, IntPtr headerValue, RuleType ruleSet, EvalOptions options, out UIntPtr resultSize, out IntPtr result);

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int check_sql_injection_query(int inputIndex, int inputLength, DatabaseType dbType, IntPtr sqlQuery, out IntPtr result);

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int check_cmd_injection_query(int inputIndex, int inputLength, IntPtr cmdText, out IntPtr result);

        /// <summary>
        /// Returns a signed 64-bit value that AgentLib hands to callers unchanged.
        /// </summary>
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern long get_index_of_chained_command(IntPtr cmdText);

        /// <summary>
        /// The return is marshaled as a single byte: zero reads as false and any other value as
        /// true.
        /// </summary>
        [return: MarshalAs(UnmanagedType.I1)]
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool does_command_contain_dangerous_path(IntPtr cmdText);

        [return: MarshalAs(UnmanagedType.I1)]
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool does_file_path_bypass_security(IntPtr cmdText, [MarshalAs(UnmanagedType.I1)] bool isCustomCode);

        /// <summary>
        /// This and last_error_stack_length give the sizes of the buffers that last_error_message
        /// then fills.
        /// </summary>
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int last_error_message_length();

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int last_error_stack_length();

        /// <summary>
        /// Each buffer is passed with its length. The return is the count of message bytes written,
        /// which LastErrorMessage uses to decode the message.
        /// </summary>
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern int last_error_message([MarshalAs(UnmanagedType.LPArray)] byte[] messageBuffer, int messageLength, [MarshalAs(UnmanagedType.LPArray)] byte[] stackBuffer, int stackLength);

        /// <summary>
        /// Releases the whole array handed out by evaluate_input or evaluate_header_input in one
        /// call.
        /// </summary>
        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_eval_result(IntPtr result);

        [DllImport("telrario_c", ExactSpelling = true, CallingConvention = CallingConvention.Cdecl)]
        public static extern void free_check_query_sink_result(IntPtr result);
    }
}
