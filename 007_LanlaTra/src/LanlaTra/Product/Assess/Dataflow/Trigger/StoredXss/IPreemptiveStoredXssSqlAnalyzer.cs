/*
 * SQL analyzer that also offers a Task-returning PreemptiveWalk over the same input and type.
 */
using System;
using System.Threading.Tasks;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public interface IPreemptiveStoredXssSqlAnalyzer : IStoredXssSqlAnalyzer
    {
        Task PreemptiveWalk(string input, Type type);
    }
}
