using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.BodyRules
{
    public interface IBodyRule
    {
        IEnumerable<FindingSensors> Evaluate(ResponseDefinition response, string responseBody);
        string Name { get; }
        bool Enabled { get; }
    }
}
