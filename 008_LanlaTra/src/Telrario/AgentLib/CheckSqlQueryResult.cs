/*
 * Holds the same four public unsigned 64-bit position fields as the command-text result.
 */
using System;

namespace Telrario.AgentLib
{
    public class CheckSqlQueryResult
    {
        public UInt64 StartIndex;
        public UInt64 EndIndex;
        public UInt64 BoundaryOverrunIndex;
        public UInt64 InputBoundaryIndex;
    }
}
