/*
 * Contract that analyzes SQL text for a given command type and returns an outcome.
 */
using System;

namespace LanlaTra.Product.Assess.Dataflow.Trigger.StoredXss
{
    public interface IStoredXssSqlAnalyzer
    {
        StoredXssSqlAnalysisOutcome Walk(string input, Type type);
    }
}
