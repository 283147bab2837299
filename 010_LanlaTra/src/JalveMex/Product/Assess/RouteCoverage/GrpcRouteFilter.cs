using LanlaTra.Product.Assess.RouteCoverage;

namespace JalveMex.Product.Assess.RouteCoverage
{
    /// <summary>
    /// Simple route filter for Grpc endpoints.
    /// </summary>
    public class GrpcRouteFilter : IRouteFilter
    {
        /// <summary>
        /// Both conditions must hold: a location outside the gRPC server internals is never
        /// filtered, whatever its url. The location check is case-sensitive and throws if location
        /// or url is null.
        /// </summary>
        public bool MatchesFilter(string location, string url)
        {
            return
                // Only locations inside the gRPC server internals are filtered.
                location.StartsWith("Grpc.AspNetCore.Server.Internal.")

                // The gRPC reflection endpoint and any service.
                && (url.StartsWith("/grpc.reflection.v1alpha.ServerReflection")

                // gRPC server services marked as unimplemented.
                || url.Contains("/{unimplementedService}")
                || url.Contains("/{unimplementedMethod}"));
        }
    }
}
