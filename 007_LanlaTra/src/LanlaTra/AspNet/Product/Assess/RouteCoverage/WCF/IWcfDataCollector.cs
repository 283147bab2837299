/*
 * Declares recording platform and route details onto request data and activity from an instance
 * type and a MethodInfo.
 */
using System;
using System.Reflection;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Product.Assess.RouteCoverage.WCF
{
    public interface IWcfDataCollector
    {
        void SetPlatformAndRouteInformation(RequestData request, RequestActivity activity, Type instanceType, MethodInfo methodInfo);
    }
}
