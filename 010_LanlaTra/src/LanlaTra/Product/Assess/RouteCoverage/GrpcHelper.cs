/*
 * Maps ASP.NET Core gRPC call-handler types to short call-kind names, and tests whether a verb
 * string is one of those names.
 */
using System;
using System.Linq;

namespace LanlaTra.Product.Assess.RouteCoverage
{
    public static class GrpcHelper
    {
        public static readonly string[] GrpcMethods = new string[]{
            "UNARY",
            "CLIENTSTREAM",
            "SERVERSTREAM",
            "BIDI",
            "UNKNOWN"
        };

        public static bool IsGrpcMethod(string method)
        {
            // Exact, case-sensitive match; because "UNKNOWN" is in the list, the fallback from
            // GetGrpcMethod also counts as a gRPC method.
            return GrpcMethods.Any(m => m == method);
        }

        public static string GetGrpcMethod(Type type)
        {
            if (type != null)
            {
                // Only types in the gRPC server call-handler namespace are classified, and a null
                // type yields "UNKNOWN". StartsWith allows a suffix after the handler name, such
                // as a generic arity marker.
                if (type.Namespace == "Grpc.AspNetCore.Server.Internal.CallHandlers" && type.Name != null)
                {
                    if (type.Name.StartsWith("UnaryServerCallHandler"))
                        return "UNARY";
                    if (type.Name.StartsWith("ClientStreamingServerCallHandler"))
                        return "CLIENTSTREAM";
                    if (type.Name.StartsWith("ServerStreamingServerCallHandler"))
                        return "SERVERSTREAM";
                    if (type.Name.StartsWith("DuplexStreamingServerCallHandler"))
                        return "BIDI";
                    return "UNKNOWN";
                }
            }

            return "UNKNOWN";
        }
    }
}
