/*
 * Builds a signature from the type's full name, the method name and a parenthesised,
 * comma-separated list of parameter types and names. For example, Shop.Cart.Add(System.Int32 id,
 * System.String note) is built with parameters, or Shop.Cart.Clear() with none.
 */
using System;
using System.Linq;
using System.Reflection;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class RouteSignatureBuilder : IRouteSignatureBuilder
    {
        public string CreateSignature(Type routeType, MethodInfo routeMethod)
        {
            var parameters = routeMethod.GetParameters();
            var parameterSignature = parameters.Length == 0
                ? ""
                : string.Join(", ", parameters.Select(p => string.Format("{0} {1}", p.ParameterType, p.Name)).ToArray());

            return routeType.FullName + "." + routeMethod.Name + "(" + parameterSignature + ")";
        }
    }
}
