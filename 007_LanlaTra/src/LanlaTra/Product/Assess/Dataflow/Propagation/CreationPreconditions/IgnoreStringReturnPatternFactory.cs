/*
 * Maps each span or memory ToString kind to a new IgnoreStringReturnPattern. Its anchored regex
 * matches the type-and-length text these types return for elements other than char, such as
 * "System.Span<Int32>[5]".
 */
using System;

namespace LanlaTra.Product.Assess.DataFlow.Propagation.CreationPreconditions
{
    public class IgnoreStringReturnPatternFactory
    {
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
                default:
                    // An unlisted enum value throws here instead of returning no pattern.
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
