using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public interface IHeadersAnalyzer
    {
        IEnumerable<FindingSensors> Analyze(ResponseDefinition response);
    }
}
