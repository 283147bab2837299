using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    public interface IBodyAnalyzer
    {
        IEnumerable<FindingSensors> Analyze(ResponseDefinition response);
    }
}
