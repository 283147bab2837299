/*
 * Formats a route method as readable text from the type's full name, the method name and its
 * parameters.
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
            // Example: Get(int id) on Api.Users gives "Api.Users.Get(System.Int32 id)"; no
            // parameters gives empty parentheses.
            var parms = routeMethod.GetParameters().Length > 0
                ? string.Join(", ",
                    routeMethod.GetParameters().Select(p => $"{p.ParameterType} {p.Name}").ToArray())
                : "";

            return $"{routeType.FullName}.{routeMethod.Name}({parms})";
        }
    }
}
