using System;
using System.Threading.Tasks;
using DalteNo.Configurations;
using JalveMex.Framework;
using LanlaTra;
using LanlaTra.Model;
using LanlaTra.Product.Assess.RouteCoverage;
using LanlaTra.Sensors.Model;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace JalveMex.Product.Assess.RouteCoverage.Observers
{
    /// <summary>
    /// The route coverage stage of TelrarioMiddleware: when the request has run and no observer
    /// (MVC, Razor Pages, GraphQL) recorded its route, the endpoint that handled it (a middleware
    /// or minimal API route) is recorded by its route pattern, through the signature factory.
    /// </summary>
    public class RouteCoverageObserverMiddleware : IRouteCoverageObserverMiddleware
    {
        private readonly IConfiguration _config;
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly IRouteObservationSignatureFactory _signatureFactory;

        public RouteCoverageObserverMiddleware(IConfiguration config, IThreadDataContainer threadDataContainer, IRouteObservationSignatureFactory signatureFactory)
        {
            _config = config;
            _threadDataContainer = threadDataContainer;
            _signatureFactory = signatureFactory;
        }

        public async Task Process(NextAnalysisDelegate next, HttpContext context, ResponseCaptureDecision responseCaptureDecision, Func<Task> app)
        {
            try
            {
                await next(context, responseCaptureDecision, app);
            }
            finally
            {
                ObserveEndpoint(context);
            }
        }

        private void ObserveEndpoint(HttpContext context)
        {
            var activity = _threadDataContainer.ThreadData?.RequestActivity;
            if (activity == null ||
                !RouteCoverageUtils.IsEnabled(_config) ||
                activity.TryGetSupplementalData(FindingProperties.ObservedRouteSignature, out _) ||
                !(context.GetEndpoint() is RouteEndpoint endpoint))
            {
                return;
            }

            var signature = _signatureFactory.Create(endpoint.RoutePattern.RawText, endpoint.DisplayName);
            activity.SetPlatform(signature.FrameworkName);
            activity.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, signature.Signature);
        }

        public void Dispose()
        {
        }
    }
}
