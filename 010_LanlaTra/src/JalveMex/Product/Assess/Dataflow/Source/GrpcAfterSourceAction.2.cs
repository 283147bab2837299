using System;
using System.Collections.Concurrent;
using System.Text;
using DalteNo.TeamServerMessages.Finding.Event;
using LanlaTra;
using LanlaTra.Instrumentation;
using LanlaTra.Instrumentation.Policy.DataFlow;
using LanlaTra.Product.Assess.DataFlow.Source.Post;
using LanlaTra.Product.Assess.Findings;
using JalveMex.Reflection.Grpc;
using NLog;

namespace JalveMex.Product.Assess.DataFlow.Source
{
    public partial class GrpcAfterSourceAction : IAfterSourceAction
    {
        private static readonly ILogger Logger = Common.Logs.NLogManager.CreateLogger(nameof(GrpcAfterSourceAction)); 
        private readonly IThreadDataContainer _threadDataContainer;
        private readonly ConcurrentDictionary<string, string> _procedureNameCache = new ConcurrentDictionary<string, string>();

        public GrpcAfterSourceAction(
            IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Attaches a "Method(Request) returns (Response)" signature to the request activity for
        /// RPC message sources only, caching it per request URI.
        /// </summary>
        public void SourceActionCompleted(SourceRule rule, ref DataFlowContext context)
        {
            if (rule.SourceType != InputOriginSourceType.RPC_MESSAGE)
            {
                // Don't hurt performance for normal HTTP flows.
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            var request = threadData.Request;
            var activity = threadData.RequestActivity;

            // If we have an entry in the cache, we've already completed a grpc session for that URI, and so we can
            // reuse the results. Otherwise, we would use reflection to look up the mehod and request/response types
            // again on every method call - which is actually quite slow and we get a huge performance boost by caching.
            if (request?.Uri != null
                && _procedureNameCache.TryGetValue(request.Uri, out var cachedProcedureName)) {
                // A cache hit skips reflection entirely; the cache only grows, so a URI keeps the
                // first signature stored for it unless a later miss overwrites it.
                activity?.AddOrUpdateSupplementalData(
                    FindingProperties.ProcedureName,
                    cachedProcedureName
                );
                return;
            }

            // In the probably-ideal case we were able to cache the result from previous runs and short circuit,
            // above. Otherwise, we need to brave the reflection to look up the method.
            try
            {
                // Index 1 is read as the server call context, so exactly three parameters are
                // required.
                if (context.ParamArray == null || context.ParamArray.Length != 3)
                {
                    // I don't think this one should be possible to hit, but we need to add this incase
                    // the InstrumentationSdk.Grpc.AspNetCore assembly doesn't meet the expected layout.
                    return;
                }
                
                // Get method and request/response info from parameter (which is  ServerCallContext object)
                var gserverCallContext = new HttpContextServerCallContextAccessor(context.ParamArray[1]);

                // Normally, this will be fine. Just in case our reflecton fails, however, we set up a log
                // to inform us which field isn't populated properly below.
                if (!gserverCallContext.IsFullyBound)
                {
                    Logger.Info($"Not all reflection fields bound: {gserverCallContext.Methods} {gserverCallContext.FieldBoundLog}");
                }

                var stringBuilder = new StringBuilder();
                // Any part that cannot be resolved becomes "Unknown", e.g. "SayHello(HelloRequest)
                // returns (Unknown)", so a partial signature is still recorded.
                if (TryExtractMethodName(gserverCallContext.MethodCore, out var methodName))
                {
                    stringBuilder.Append(methodName);
                }
                else
                {
                    stringBuilder.Append("Unknown");
                }

                stringBuilder.Append("(").Append(gserverCallContext.RequestType?.Name ?? "Unknown").Append(")");
                stringBuilder.Append(" returns (").Append(gserverCallContext.ResponseType?.Name ?? "Unknown").Append(")");

                var procedureName = stringBuilder.ToString();

                // Without a URI the signature is still attached to the activity but cannot be
                // cached, so reflection runs again on every call.
                if (request?.Uri != null)
                {
                    // We don't care which thread or instance of the request wins the cache, we just need to
                    // make sure we have a big performance boost for reusing the result.
                    _ = _procedureNameCache.AddOrUpdate(request.Uri, procedureName, (key, value) => procedureName);
                }
                
                activity?.AddOrUpdateSupplementalData(
                    FindingProperties.ProcedureName, 
                    procedureName
                );
            }
            catch (Exception e)
            {
                // Reflection failures are logged and swallowed so the source flow continues,
                // leaving the activity without a procedure name.
                Logger.Warn(e, "Error extracting gRPC method information");
            }
        }
    }
}
