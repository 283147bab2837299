/*
 * Plain holder of four public, mutable, unsigned 64-bit position fields.
 */
using System;

namespace Telrario.AgentLib
{
    public class CheckCmdTextResult
    {
        public UInt64 StartIndex;
        public UInt64 EndIndex;
        public UInt64 BoundaryOverrunIndex;
        public UInt64 InputBoundaryIndex;
    }
}
