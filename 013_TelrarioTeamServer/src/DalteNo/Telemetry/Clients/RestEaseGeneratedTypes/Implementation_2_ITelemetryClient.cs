/*
 * Implements the telemetry client interface by turning each method call into an HTTP POST, either
 * a batch of measurements to the metrics endpoint or a batch of exception reports to the
 * exceptions endpoint. Both methods follow the same steps: resolve and cache the interface
 * MethodInfo, build a RequestInfo with the User-Agent header, a path segment and a serialized
 * body, then pass it to the shared requester, which sends it and returns the raw response.
 */
using RestEase;
using RestEase.Implementation;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;

namespace DalteNo.Telemetry.Clients.RestEaseGeneratedTypes
{
    /// <summary>
    /// Auto-generated implementation of <see cref="ITelemetryClient"/>.
    /// Do not modify this type directly! If using this type manually (not recommended),
    /// treat it as an interface for an auto-generated type which may change in future.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Auto-generated code requires an explicit using directive")]
    [SuppressMessage("Microsoft.Maintainability", "CA1501:AvoidExcessiveInheritance", Justification = "Auto-generated code requires inheritance")]
    [SuppressMessage("Microsoft.Maintainability", "SA1649:File name should match first type name", Justification = "Part of a cohesive unit.")]
    internal class Implementation_2_ITelemetryClient : ITelemetryClient
    {
        /// <summary>
        /// Every request from this instance goes through this requester, which serializes the body
        /// and performs the HTTP send.
        /// </summary>
        private readonly IRequester requester;
        /// <summary>
        /// Static, so the MethodInfo is resolved on the first call of any instance and then reused
        /// by all of them.
        /// </summary>
        private static MethodInfo methodInfo_SubmitMeasurement;
        private static MethodInfo methodInfo_SubmitExceptionReports;

        [Obsolete("Do not use this type directly. Use RestClient.For<ITelemetryClient>(...)", true)]
        public Implementation_2_ITelemetryClient(IRequester requester)
        {
            this.requester = requester;
        }


        /// <summary>
        /// Read each time a request is built, so a change here applies to every later call.
        /// </summary>
        public string UserAgent { get; set; }
        public Task<HttpResponseMessage> SubmitMeasurement(string path, IReadOnlyCollection<SubmitMeasurementPayLoad> measurements, CancellationToken cancellationToken = default(CancellationToken))
        {
            if (methodInfo_SubmitMeasurement == null)
            {
                // Builds the lambda x => x.SubmitMeasurement(null, null, default) only so the
                // helper can pull out the interface MethodInfo; the lambda is never run, so the
                // null arguments are only there to match the method's parameter types.
                ParameterExpression x = Expression.Parameter(typeof(ITelemetryClient), "x");
                methodInfo_SubmitMeasurement = ImplementationHelpers.GetInterfaceMethodInfo<ITelemetryClient, Task<HttpResponseMessage>>(Expression.Lambda<Func<ITelemetryClient, Task<HttpResponseMessage>>>(Expression.Call(x, typeof(ITelemetryClient).GetMethod("SubmitMeasurement", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[]{ typeof(string), typeof(IReadOnlyCollection<SubmitMeasurementPayLoad>), typeof(CancellationToken) }, null), Expression.Constant(null, typeof(string)), Expression.Constant(null, typeof(IReadOnlyCollection<SubmitMeasurementPayLoad>)), Expression.Constant(default(CancellationToken), typeof(CancellationToken))), new ParameterExpression[] { x }));
            }

            // Because AllowAnyStatusCode is true, a non-success status does not raise an
            // exception; callers must check the returned response's status code themselves.
            var requestInfo = new RequestInfo(HttpMethod.Post, "api/v1/telemetry/metrics/{path}", methodInfo_SubmitMeasurement)
            {
                AllowAnyStatusCode = true
            };

            requestInfo.AddPropertyHeader<string>("User-Agent", UserAgent, null, null);
            // The final false turns off URL encoding, so a path such as "team/alpha" keeps its
            // slash and gives "api/v1/telemetry/metrics/team/alpha".
            requestInfo.AddPathParameter<string>(PathSerializationMethod.ToString, "path", path, null, false);
            // The collection is written as the request body by the requester's body serializer
            // rather than sent as a string.
            requestInfo.SetBodyParameterInfo<IReadOnlyCollection<SubmitMeasurementPayLoad>>(BodySerializationMethod.Serialized, measurements);
            requestInfo.CancellationToken = cancellationToken;
            // Returns the requester's task directly, so the response message is handed to the
            // caller without being read or disposed here.
            return this.requester.RequestWithResponseMessageAsync(requestInfo);
        }

        public Task<HttpResponseMessage> SubmitExceptionReports(string path, IReadOnlyCollection<SubmitExceptionReportPayLoad> reports, CancellationToken cancellationToken = default(CancellationToken))
        {
            // Same lazy lookup as for measurements, kept in its own static field.
            if (methodInfo_SubmitExceptionReports == null)
            {
                ParameterExpression x = Expression.Parameter(typeof(ITelemetryClient), "x");
                methodInfo_SubmitExceptionReports = ImplementationHelpers.GetInterfaceMethodInfo<ITelemetryClient, Task<HttpResponseMessage>>(Expression.Lambda<Func<ITelemetryClient, Task<HttpResponseMessage>>>(Expression.Call(x, typeof(ITelemetryClient).GetMethod("SubmitExceptionReports", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance, null, new Type[]{ typeof(string), typeof(IReadOnlyCollection<SubmitExceptionReportPayLoad>), typeof(CancellationToken) }, null), Expression.Constant(null, typeof(string)), Expression.Constant(null, typeof(IReadOnlyCollection<SubmitExceptionReportPayLoad>)), Expression.Constant(default(CancellationToken), typeof(CancellationToken))), new ParameterExpression[] { x }));
            }

            // Same endpoint rules as the metrics call; only the route segment and payload type
            // differ.
            var requestInfo = new RequestInfo(HttpMethod.Post, "api/v1/telemetry/exceptions/{path}", methodInfo_SubmitExceptionReports)
            {
                AllowAnyStatusCode = true
            };

            requestInfo.AddPropertyHeader<string>("User-Agent", UserAgent, null, null);
            // Not URL-encoded either, so slashes in path become extra route segments.
            requestInfo.AddPathParameter<string>(PathSerializationMethod.ToString, "path", path, null, false);
            requestInfo.SetBodyParameterInfo<IReadOnlyCollection<SubmitExceptionReportPayLoad>>(BodySerializationMethod.Serialized, reports);
            requestInfo.CancellationToken = cancellationToken;
            return this.requester.RequestWithResponseMessageAsync(requestInfo);
        }

    }

}
