/*
 * Maps each pattern type to a regex that matches the text Span<T>, ReadOnlySpan<T>, Memory<T> and
 * ReadOnlyMemory<T> return from ToString when T is not char. That text takes the form
 * System.Span<Int32>[5], naming only the type and length instead of real content. Any value
 * outside the four cases throws ArgumentOutOfRangeException.
 */
using System;

namespace LanlaTra.Assess.DataFlow.Propagation.CreationPreconditions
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
            }

            throw new ArgumentOutOfRangeException(nameof(type), type, null);
        }
    }
}
