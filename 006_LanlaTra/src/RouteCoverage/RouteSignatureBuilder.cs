/*
 * Builds the string that identifies a route by its declaring type, method name and parameter list.
 */
using System;
using System.Linq;
using System.Reflection;

namespace LanlaTra.RouteCoverage
{
    public class RouteSignatureBuilder : IRouteSignatureBuilder
    {
        public string CreateSignature(Type routeType, MethodInfo routeMethod)
        {
            var parameterList = routeMethod.GetParameters();
            string parameterString =
                parameterList.Length == 0
                    ? ""
                    : string.Join(", ", parameterList.Select(p => $"{p.ParameterType} {p.Name}").ToArray());

            // For type Shop.Orders and method Get(int id), this gives
            // "Shop.Orders.Get(System.Int32 id)"; a method with no parameters gives
            // "Shop.Orders.Get()".
            return routeType.FullName + "." + routeMethod.Name + "(" + parameterString + ")";
        }
    }
}
