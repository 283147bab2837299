using LanlaTra.Model;
using LanlaTra.Model.Http;
using LanlaTra.Model.Trace;

namespace LanlaTra.Product.Assess.Reporting.HashStrategies
{
    public interface IHashStrategy
    {
        string CreateHashData(FindingSensors finding, RequestData request, RequestActivity requestActivity);
    }
}
