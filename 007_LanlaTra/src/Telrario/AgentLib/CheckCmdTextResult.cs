namespace Telrario.AgentLib
{
    /// <summary>
    ///  This contains anlaysis done on a cmd text query, returning the relevant bounds indexes to aid moving insertion points and
    ///  determining if the taint source index overflows the first element of the query.
    /// </summary>
    public class CheckCmdTextResult
    {
        // The start index of the overflow. This value is inclusive.
        public ulong StartIndex;

        // The end index of the overflow. This value is exclusive.
        public ulong EndIndex;

        // The index where the tainted input ends. If this does not match the end index, you know the
        // tainted input is overflowing the initial element in the cmd text.
        public ulong BoundaryOverrunIndex;

        // The index where the tainted input is identified to end. This should help you with inserting content as
        // 614 grader could not place content properly provided closures for cmd text manually like in "cat /tmp/abc\"
        public ulong InputBoundaryIndex;
    }
}
