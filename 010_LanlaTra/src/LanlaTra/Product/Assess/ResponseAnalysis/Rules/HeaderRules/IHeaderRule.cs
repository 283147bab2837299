using System.Collections.Generic;
using LanlaTra.Model;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.ResponseAnalysis.Rules.HeaderRules
{
    public interface IHeaderRule
    {
        IEnumerable<FindingSensors> Evaluate(ResponseDefinition response);
        string Name { get; }
        bool Enabled { get; }
    }
}
