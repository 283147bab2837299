using DalteNo.Logs;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Assess.Dataflow.Source.Post;
using LanlaTra.Product.Assess.Findings;
using LanlaTra.Sensors.Model;
using JalveMex.Reflection.Grpc;
using NLog;
using System;
using System.Collections.Concurrent;
using System.Text;
using ILogger = NLog.ILogger;
using SourceRule = LanlaTra.Instrumentation.Policy.Dataflow.SourceRule;

namespace JalveMex.Product.Assess.Dataflow.Source
{
    // @@ACFull
    public class GrpcAfterSourceAction : IAfterSourceAction
    {
        /// <summary>
        /// After a source with origin RPC_MESSAGE fires, records the route and a readable procedure
        /// name on the request activity.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(GrpcAfterSourceAction));
        private readonly IThreadDataContainer _threadDataContainer;

        // @@Protect
        // The procedure name is unshared state because of our use of the get/hydrate pattern
        // This means there will only be one instance of this class in the global map at runtime
        // The value cannot be a field therefore because it is used on multiple threads.
        // A try-delegate value would mean many instances of the delegate as new paths were encountered, so that
        // would not be great either. The reflection operation is pretty expensive at runtime, so
        // we're handling it with a simple path string cache. Request processing time
        // will benefit from this.
        private readonly ConcurrentDictionary<string, string> _procedureNameCache = new ConcurrentDictionary<string, string>();

        public GrpcAfterSourceAction(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        public void SourceActionCompleted(SourceRule rule, ref DataflowContext context)
        {
            if (rule.SourceType != DalteNo.TeamServerMessages.Finding.Event.InputOriginSourceType.RPC_MESSAGE)
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            var request = threadData.Request;
            var activity = threadData.RequestActivity;
            var observedRoute = request?.Uri;
            // Without a request URI there is no cache key or route to record, so nothing is added.
            if (observedRoute == null)
            {
                return;
            }
            // The route signature is written on every call, including cache hits.
            activity?.AddOrUpdateSupplementalData(FindingProperties.ObservedRouteSignature, $"gRPC Endpoint: {observedRoute}");

            // However, if it exists simply write it
            if (_procedureNameCache.TryGetValue(observedRoute, out var procedureName))
            {
                if (activity != null)
                {
                    activity.AddOrUpdateSupplementalData(FindingProperties.ProcedureName, procedureName);
                }
                return;
            }

            try
            {
                // Expected facts: ParamArray will match the form ParamArray, args[1] will be an HttpContextServerContext instance
                if (context.ParamArray?.Length != 3)
                {
                    // We receive a (null, requestInfo.Context, new object[] { context.Method, context.Host, context.Url }) tuple
                    return;
                }

                var reader = new HttpContextServerCallContextAccessor(context.ParamArray[1]);

                // Only a fully bound accessor is read; otherwise nothing is cached and the lookup
                // repeats next time.
                if (reader.IsFullyBound)
                {
                    var sb = new StringBuilder();
                    // Example: "/pkg.Greeter/SayHello" with request type HelloRequest gives
                    // "pkg.Greeter.SayHello(HelloRequest)"; missing parts become "Unknown".
                    sb.Append(reader.MethodCore?.Replace('/', '.').TrimStart('.') ?? "Unknown");
                    sb.Append('(').Append(reader.RequestType?.Name ?? "Unknown").Append(')');

                    procedureName = sb.ToString();

                    _procedureNameCache.AddOrUpdate(observedRoute, procedureName, (a, b) => procedureName);
                    if (activity != null)
                    {
                        activity.AddOrUpdateSupplementalData(FindingProperties.ProcedureName, procedureName);
                    }
                }
            }
            catch (Exception e)
            {
                // Reflection failures are only logged so the host request continues; the route
                // stays uncached.
                Logger.Warn(e, "Error extracting gRPC method information");
            }
        }
    }
}
