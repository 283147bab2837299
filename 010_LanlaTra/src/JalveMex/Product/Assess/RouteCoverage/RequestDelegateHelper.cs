/*
 * Turns a route's handler into a location string, the full name of the type that declares it, and
 * falls back to "Unknown" whenever no type is found. The delegate overload unwraps delegates built
 * by RequestDelegateFactory to reach the inner handler, then takes its target's type or, for a
 * static method, the declaring type. The endpoint-builder overload tries the request delegate
 * first and, on "Unknown", uses endpoint metadata instead. Every path ends in the Type overload.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace JalveMex.Product.Assess.RouteCoverage
{
    public class RequestDelegateHelper
    {
        private const string UnknownPlaceholder = "Unknown";

        public static string GetLocationInformation(RequestDelegate requestDelegate)
        {
            if (requestDelegate?.Target == null)
            {
                return UnknownPlaceholder;
            }

            // https://github.com/dotnet/aspnetcore/blob/v5.0.3/src/Http/Http/src/RequestDelegateFactory.cs#L608
            // A request delegate built by RequestDelegateFactory wraps another delegate in its "handler" field,
            // and that inner delegate is the one that contains the relevant, useful information.
            Delegate currentDelegate = requestDelegate;
            Type targetType = requestDelegate.Target.GetType();

            // GetField without binding flags finds only public fields, so if the handler field is
            // missing or not public, the outer delegate stays in use.
            if (targetType.FullName?.StartsWith("Microsoft.AspNetCore.Http.RequestDelegateFactory") == true &&
                targetType.GetField("handler")?.GetValue(requestDelegate.Target) is Delegate internalDelegate)
            {
                currentDelegate = internalDelegate;
            }

            // The target can be null if the request delegate is a static method.
            Type? declaringType = currentDelegate.Target?.GetType() ?? currentDelegate.Method?.DeclaringType;

            return GetLocationInformation(declaringType);
        }

        public static string GetLocationInformation(RouteEndpointBuilder routeEndpointBuilder)
        {
            string? location = GetLocationInformation(routeEndpointBuilder.RequestDelegate);
            if (location != UnknownPlaceholder)
            {
                return location;
            }

            // If every MethodInfo has a null DeclaringType, FirstOrDefault yields null, and the
            // empty check below turns that into the placeholder.
            if (routeEndpointBuilder.Metadata.OfType<MethodInfo>().Any())
            {
                location = routeEndpointBuilder.Metadata.OfType<MethodInfo>()
                                                        .Where(i => i.DeclaringType != null)
                                                        .Select(i => GetLocationInformation(i.DeclaringType!))
                                                        .FirstOrDefault()!;
            }

            if (string.IsNullOrEmpty(location))
            {
                location = UnknownPlaceholder;
            }

            return location;
        }

        public static string GetLocationInformation(Type? type)
        {
            if (type == null)
            {
                return UnknownPlaceholder;
            }

            // Closure and lambda classes are compiler-generated and nested, so a lambda declared
            // in a controller reports the controller's full name; only one level is unwrapped.
            if (Attribute.IsDefined(type, typeof(CompilerGeneratedAttribute)))
            {
                type = type.DeclaringType;
            }

            // FullName can itself be null, for example for a generic type parameter, which also
            // ends as the placeholder.
            var location = type != null ? type.FullName : null;

            if (location == null)
            {
                location = UnknownPlaceholder;
            }

            return location;
        }
    }
}
