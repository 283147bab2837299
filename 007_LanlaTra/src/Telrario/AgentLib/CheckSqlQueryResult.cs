namespace Telrario.AgentLib
{
    /// <summary>
    /// This contains anlaysis done on a sql query, returning the relevant bounds indexes to aid moving insertion points and
    /// determining if the taint source index overflows the first element of the query.
    /// </summary>
    public class CheckSqlQueryResult
    {
        // The start index of the overflow. This value is inclusive.
        public ulong StartIndex;

        // The end index of the overflow. This value is exclusive.
        public ulong EndIndex;

        // The index where the tainted input ends. If this does not match the end index, you know the
        // tainted input is overflowing the initial element in the sql query.
        public ulong BoundaryOverrunIndex;

        // The index where the tainted input is identified to end. This should help you with inserting content as
        // 614 grader could not place content properly provided closures for sql child elements manually like in "foo') = 'bar' or ('a"
        public ulong InputBoundaryIndex;
    }
}
