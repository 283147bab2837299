/*
 * Builds a textual route signature from a declaring type and a method, in the form
 * Type.Method(parameters).
 */
using System;
using System.Linq;
using System.Reflection;
using LanlaTra.Product.Assess.RouteCoverage;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public class RouteSignatureBuilder : IRouteSignatureBuilder
    {
        public string CreateSignature(Type routeType, MethodInfo routeMethod)
        {
            var pars = routeMethod.GetParameters();

            // For Get(int id) on App.HomeController, this gives
            // "App.HomeController.Get(System.Int32 id)". With no parameters it gives
            // "App.HomeController.Get()".
            var strParams = pars.Length == 0
                ? ""
                : string.Join(", ", pars.Select(p => $"{p.ParameterType} {p.Name}").ToArray());
            
            return  routeType.FullName + "." + routeMethod.Name + "(" + strParams + ")";
        }
    }
}
