using System;

namespace Telrario.AgentLib
{
    /// <summary>
    /// The rules an evaluation asks the native library for, as the bit set it reads (the same bits
    /// as RuleType). Empty asks for none, All for every rule named here.
    /// </summary>
    [Flags]
    public enum RuleTypes : ulong
    {
        Empty = 0x0,
        UnsafeFileUpload = 0x1,
        PathTraversal = 0x2,
        ReflectedXss = 0x4,
        SqlInjection = 0x8,
        CmdInjection = 0x10,
        BotBlocker = 0x40,
        All = UnsafeFileUpload | PathTraversal | ReflectedXss | SqlInjection | CmdInjection | BotBlocker
    }
}
