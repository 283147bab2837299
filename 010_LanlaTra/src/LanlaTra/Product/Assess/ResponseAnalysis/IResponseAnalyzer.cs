using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis
{
    public interface IResponseAnalyzer
    {
        List<FindingSensors> Analyze(ResponseDefinition response);
    }
}
