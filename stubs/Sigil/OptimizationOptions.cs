// Stand-in for Sigil (not served on NuGet): the options Emit's Create methods take. The stand-in
// writes instructions as they are given, so no option changes what it emits.
using System;

namespace Sigil
{
    [Flags]
    public enum OptimizationOptions
    {
        None = 0,
        All = 1
    }
}
