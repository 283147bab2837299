/*
 * Sorts gRPC calls into kinds. GetGrpcMethod maps a handler type from the
 * Grpc.AspNetCore.Server.Internal.CallHandlers namespace to one of the GrpcMethods labels by its
 * type-name prefix, and returns "UNKNOWN" for a null type, another namespace or an unmatched name.
 * IsGrpcMethod tests a string against those labels with exact, case-sensitive equality.
 */
using System;
using System.Linq;

namespace LanlaTra.Product.Assess.RouteCoverage
{
	public static class GrpcHelper
	{
		public static readonly string[] GrpcMethods =
		{
			"UNARY",
			"CLIENTSTREAM",
			"SERVERSTREAM",
			"BIDI",
			"UNKNOWN"
		};

		public static bool IsGrpcMethod(string method)
		{
			return GrpcMethods.Any(m => m == method);
		}

		public static string GetGrpcMethod(Type type)
		{
			if (type != null)
			{
				if (type.Namespace != "Grpc.AspNetCore.Server.Internal.CallHandlers")
				{
					return "UNKNOWN";
				}

				string typeName = type.Name;

				if (typeName == null)
				{
					return "UNKNOWN";
				}

				// Names are matched by prefix, so a name with a suffix after the known prefix,
				// such as a generic arity marker, still matches: "UnaryServerCallHandler`3" gives
				// "UNARY".
				return typeName switch
				{
					var name when name.StartsWith("UnaryServerCallHandler") => "UNARY",
					var name when name.StartsWith("ClientStreamingServerCallHandler") => "CLIENTSTREAM",
					var name when name.StartsWith("ServerStreamingServerCallHandler") => "SERVERSTREAM",
					var name when name.StartsWith("DuplexStreamingServerCallHandler") => "BIDI",
					_ => "UNKNOWN"
				};
			}

			return "UNKNOWN";
		}
	}
}
