/*
 * Builds the cancel condition for ToString on Span, ReadOnlySpan, Memory and ReadOnlyMemory. Each
 * pattern matches the "System.Span<Int32>[3]" style text these types return for non-char element
 * types, rather than their contents.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Propagation.CreationPreconditions
{
    public class IgnoreStringReturnPatternFactory
    {
        /// <summary>
        /// Each call constructs a new compiled regex; an unlisted type throws
        /// ArgumentOutOfRangeException.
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
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }
    }
}
