/*
 * Finds earlier traces for a call's parameter arguments by turning each argument into a string and
 * looking that string up in the current thread's trace map. Only parameter sources are considered.
 * Each argument goes through an accessor made by the injected factory, and an argument is skipped
 * when no accessor is made or the accessor is not fully bound. Hits are gathered in one tracking
 * context, keyed by parameter index.
 */
using System;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Trace;
using LanlaTra.Product.Assess.DataFlow.Tracking;
using LanlaTra.Utilities.Reflection;
namespace LanlaTra.Product.Assess.DataFlow.Propagation.Lookups
{
	public class BuildAbsoluteTraceLookup : ITraceLookup
	{
		public BuildAbsoluteTraceLookup(IThreadDataContainer threadDataContainer, IPathStringAndQueryStringAccessorFactory pathStringAndQueryStringAccessorFactory)
		{
			this._threadDataContainer = threadDataContainer;
			this._pathStringAndQueryStringAccessorFactory = pathStringAndQueryStringAccessorFactory;
		}

		/// <summary>
		/// Returns null when no source yields a trace, so callers must handle null. The context is
		/// created only on the first hit.
		/// </summary>
		public TrackingContext GetPreviousTraces(ref DataFlowContext context, DataPointer[] sources)
		{
			TrackingContext trackingContext = null;
			for (int i = 0; i < sources.Length; i++)
			{
				DataPointer dataPointer = sources[i];
				if (dataPointer.Type != DataPointerType.Parameter)
				{
					continue;
				}
				object obj = context.ParamArray[dataPointer.ParameterIndex];
				IPathStringAndQueryStringAccessor pathStringAndQueryStringAccessor = this._pathStringAndQueryStringAccessorFactory.Create(obj);
				if (pathStringAndQueryStringAccessor == null || !pathStringAndQueryStringAccessor.IsFullyBound)
				{
					continue;
				}
				string value = pathStringAndQueryStringAccessor.GetValue();
				// The map is read again for each parameter; a missing assess context gives null
				// and the argument is skipped.
				ITraceMap traceMap = this._threadDataContainer.ThreadData.AssessContext?.TraceMap;
				AssessTrace assessTrace;
				if (traceMap != null && traceMap.TryGetValue(value, out assessTrace))
				{
					if (trackingContext == null)
					{
						trackingContext = new TrackingContext();
					}
					trackingContext.AddTraceForParameter(assessTrace, dataPointer.ParameterIndex);
				}
			}
			return trackingContext;
		}

		/// <summary>
		/// Full signature of the ASP.NET Core UriHelper.BuildAbsolute method, whose path and query
		/// parameters are PathString and QueryString values.
		/// </summary>
		public const string Signature = "System.String Microsoft.AspNetCore.Http.Extensions.UriHelper.BuildAbsolute(System.String,Microsoft.AspNetCore.Http.HostString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.PathString,Microsoft.AspNetCore.Http.QueryString,Microsoft.AspNetCore.Http.FragmentString)";

		private readonly IThreadDataContainer _threadDataContainer;

		private readonly IPathStringAndQueryStringAccessorFactory _pathStringAndQueryStringAccessorFactory;
	}
}
