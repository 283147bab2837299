using System;

namespace LanlaTra.DataFlow
{
    /// <summary>
    /// Indicates which paramters have their DataPointers tracked in the DataFlowContext
    /// </summary>
    [Flags]
    public enum TrackedParam
    {
        None = 0,
        /// <summary>
        /// One bit per parameter position; only the first 16 parameters, P0 to P15, can be marked,
        /// so a later index has no flag.
        /// </summary>
        P0 = 1 << 0,
        P1 = 1 << 1,
        P2 = 1 << 2,
        P3 = 1 << 3,
        P4 = 1 << 4,
        P5 = 1 << 5,
        P6 = 1 << 6,
        P7 = 1 << 7,
        P8 = 1 << 8,
        P9 = 1 << 9,
        P10 = 1 << 10,
        P11 = 1 << 11,
        P12 = 1 << 12,
        P13 = 1 << 13,
        P14 = 1 << 14,
        P15 = 1 << 15,
    }
}
