/*
 * Enums and sequential structs that mirror the native library's integer values and record layouts.
 * Their member order, values and field sizes must stay in step with the native side.
 */
using System;
using System.Runtime.InteropServices;

namespace Telrario.AgentLib
{
    /// <summary>
    /// Bindings send the upper-cased member name, not the number, so renaming a member changes the
    /// text the native side receives.
    /// </summary>
    public enum AgentLibLogLevel
    {
        Error = 0,
        Warn = 1,
        Info = 2,
        Debug = 3,
        Trace = 4
    };

    /// <summary>
    /// Two 8-byte enum fields, an 8-byte double and a 64-byte inline array make 88 bytes. That is
    /// the stride AgentLib uses to walk result arrays.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CEvalResult
    {
        [MarshalAs(UnmanagedType.U8)]
        public RuleType RuleId;

        [MarshalAs(UnmanagedType.U8)]
        public InputType InputType;

        [MarshalAs(UnmanagedType.R8)]
        public double Score;

        /// <summary>
        /// The ids of what matched, as UTF-8 text padded with NULs to the record's fixed 64 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)]
        public byte[] MatchedIds;
    }

    /// <summary>
    /// Four 8-byte unsigned fields, 32 bytes in all, read by both the SQL and the command check.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CCheckQuerySinkResult
    {
        [MarshalAs(UnmanagedType.U8)]
        public ulong StartIndex;

        [MarshalAs(UnmanagedType.U8)]
        public ulong EndIndex;

        [MarshalAs(UnmanagedType.U8)]
        public ulong BoundaryOverrunIndex;

        [MarshalAs(UnmanagedType.U8)]
        public ulong InputBoundaryIndex;
    }

    /// <summary>
    /// Values start at 1 and reach the native SQL check as a 32-bit unsigned int.
    /// </summary>
    public enum DatabaseType : uint
    {
        DB2 = 1,
        MySQL = 2,
        Oracle = 3,
        Postgres = 4,
        Sqlite = 5,
        SqlServer = 6,
        Unknown = 7
    };

    /// <summary>
    /// Implicit numbering continues from 1, so HeaderValue is 4 and XmlValue is 13.
    /// </summary>
    public enum InputType : ulong
    {
        CookieName = 1,
        CookieValue,
        HeaderKey,
        HeaderValue,
        JsonKey,
        JsonValue,
        Method,
        ParameterKey,
        ParameterValue,
        UriPath,
        UrlParameter,
        MultipartName,
        XmlValue
    };

    /// <summary>
    /// Each rule is its own bit so several can be requested at once; for example, SqlInjection |
    /// CmdInjection is 0x18.
    /// </summary>
    [Flags]
    public enum RuleType : ulong
    {
        UnsafeFileUpload = 0x1,
        PathTraversal = 0x2,
        ReflectedXss = 0x4,
        SqlInjection = 0x8,
        CmdInjection = 0x10,
        NosqlInjectionMongo = 0x20,
        BotBlocker = 0x40,
        SsjsInjection = 0x80,
        MethodTampering = 0x100,
        PrototypePollution = 0x200
    };

    [Flags]
    public enum EvalOptions : ulong
    {
        None = 0x0,
        PreferWorthWatching = 0x1
    };
}
