using System;
using System.Reflection;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public interface IRouteSignatureBuilder
    {
        string CreateSignature(Type routeType, MethodInfo routeMethod);
    }
}
