/*
 * Dataflow action that, in the classic non-integrated pipeline, copies response headers from an
 * ArrayList return value into the response definition in the current thread's data. The
 * constructor resolves the Name and Value properties of the internal System.Web.HttpResponseHeader
 * type by reflection; if that throws, Execute does nothing. Execute checks the capture decision
 * first. AddHeadersToResponse then appends each header, skipping any already present by a
 * case-insensitive name and value comparison.
 */
using LanlaTraNetFramework.Framework;
using DalteNo.Logs;
using System.Reflection;
using LanlaTra.Instrumentation;
using System;
using LanlaTra.Model;
using System.Collections;
using NLog;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Instrumentation.Actions
{
	public class CaptureCpmHeadersCallback : IDataflowAction
	{
        private readonly IThreadDataContainer _threadDataContainer;
        private static readonly ILogger Logger = NLogManager.CreateLogger("CaptureCpmHeadersCallback");
        /// <summary>
        /// These are static, so each construction overwrites them for all instances; they are read
        /// through reflection for each header.
        /// </summary>
        private static PropertyInfo _responseHeaderGetName;
        private static PropertyInfo _responseHeaderGetValue;
        private readonly bool _initialized;
        private readonly bool _usingIntegratedPipeline;

        public const string CallBackRuleName = "CaptureAspNetCpmHeaders";
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        
        public CaptureCpmHeadersCallback(
            IHttpRuntime httpRuntime,
            IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
            _usingIntegratedPipeline = httpRuntime.UsingIntegratedPipeline;

            try
            {
                var httpResponseHeaderType = typeof(System.Web.HttpContext).Assembly.GetType("System.Web.HttpResponseHeader");
                _responseHeaderGetName = httpResponseHeaderType.GetProperty("Name", Flags);
                _responseHeaderGetValue = httpResponseHeaderType.GetProperty("Value", Flags);

                // Set only when the type lookup and both property lookups do not throw. A missing
                // type makes GetProperty throw, which leaves this false.
                _initialized = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error initializing 'CaptureCpmHeadersCallback.'");
            }
        }

		public void Execute(ref DataflowContext context)
		{
            // Do nothing if the pipeline is integrated
            if (_usingIntegratedPipeline) return;

            if (!_initialized) return;

            // A return value that is not an ArrayList, including null, ends the action.
            var arrayList = context.ReturnObject as ArrayList;
            if (arrayList == null) return;
            Logger.Trace($"{nameof(Execute)} ArrayList:{arrayList.Count}");
            
			var state = _threadDataContainer.ThreadData.ResponseState;

            if (state == null)
            {
                Logger.Debug(() => "ResponseContext.State null in CaptureCpmHeadersCallback.Execute.");
                return;
            }

            var response = state.Response;
            var decision = state.CaptureDecision;
            // Headers are copied only when the request is analyzed and a response definition is
            // wanted.
            if (!decision.ShouldAnalyzeRequest || !decision.ShouldCreateResponseDef
                || response == null)
            {
                return;
            }

			AddHeadersToResponse(arrayList, response);
		}

		private void AddHeadersToResponse(ArrayList arrayList, ResponseDefinition response)
		{
			for (var i = 0; i < arrayList.Count; i++)
			{
				var responseHeader = arrayList[i];
				if (responseHeader == null) continue;

				// If a property was not found, the null-conditional leaves the name or value null.
				var name = _responseHeaderGetName?.GetValue(responseHeader, null) as string;
				var value = _responseHeaderGetValue?.GetValue(responseHeader, null) as string;
				if (IsDuplicateHeader(response, name, value))
				{
					continue;
				}

				Logger.Trace(() => $"Adding header: '{name}'='{value}'");

				response.ResponseHeaders.Add(new TelrarioHttpHeader(name, value));
			}
		}
		
		/// <summary>
		/// Linear scan of existing headers. For example, 'Content-Type'='text/html' matches an
		/// existing 'content-type'='TEXT/HTML' and is skipped, while the same name with a different
		/// value is still added.
		/// </summary>
		private bool IsDuplicateHeader(ResponseDefinition response, string name, string value)
		{
			for (var i = 0; i < response.ResponseHeaders.Count; i++)
			{
				var header = response.ResponseHeaders[i];

				if (string.Equals(header.Name, name, StringComparison.OrdinalIgnoreCase)
					&& string.Equals(header.Value, value, StringComparison.OrdinalIgnoreCase))
				{
					return true;
				}
			}

			return false;
		}
	}
}
