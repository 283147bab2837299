/*
 * Maps each pattern type to a new IgnoreStringReturnPattern. Its anchored regex matches a whole
 * string made of a type name, a non-empty generic argument in angle brackets, and a bracketed
 * count of digits. For example, "System.Span<Int32>[4]" matches the SpanToString pattern.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreStringReturnPatternFactory
    {
        /// <summary>
        /// Nothing is cached here, so each call builds and compiles a new Regex.
        /// </summary>
        public static IgnoreStringReturnPattern GetPattern(IgnoreStringReturnPatternType type)
        {
            switch (type)
            {
                case IgnoreStringReturnPatternType.SpanToString:
                    return new IgnoreStringReturnPattern(@"^System\.Span\<.+\>\[\d+\]$");
                case IgnoreStringReturnPatternType.ReadOnlySpanToString:
                    return new IgnoreStringReturnPattern(@"^System\.ReadOnlySpan\<.+\>\[\d+\]$");
                case IgnoreStringReturnPatternType.MemoryToString:
                    return new IgnoreStringReturnPattern(@"^System\.Memory\<.+\>\[\d+\]$");
                case IgnoreStringReturnPatternType.ReadOnlyMemoryToString:
                    return new IgnoreStringReturnPattern(@"^System\.ReadOnlyMemory\<.+\>\[\d+\]$");
                // Any enum value without a case here throws ArgumentOutOfRangeException.
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
