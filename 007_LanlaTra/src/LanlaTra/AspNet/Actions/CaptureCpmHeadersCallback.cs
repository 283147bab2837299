/*
 * Copies headers from an ArrayList of System.Web's internal HttpResponseHeader objects, taken from
 * a hooked call's return value, into the current response definition. The constructor reads the
 * runtime's pipeline mode and resolves the header's Name and Value properties by reflection.
 * Execute then proceeds only when the pipeline is integrated, that lookup succeeded, the return
 * value is an ArrayList, response state exists, and the capture decision asks for both analysis
 * and a response definition. A header whose name and value, ignoring case, already appear on the
 * response is skipped.
 */
using DalteNo.Logs;
using LanlaTra.AspNet.Model.Http;
using LanlaTra.Instrumentation;
using LanlaTra.Model;
using NLog;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace LanlaTra.AspNet.Actions
{
    public class CaptureCpmHeadersCallback : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CaptureCpmHeadersCallback));

        /// <summary>
        /// These static fields are shared by every instance and are overwritten each time the
        /// constructor runs.
        /// </summary>
        private static PropertyInfo _responseHeaderGetName;
        private static PropertyInfo _responseHeaderGetValue;

        /// <summary>
        /// This stays false when the type lookup fails. GetType returns null, GetProperty then
        /// throws, and the catch leaves Execute a no-op.
        /// </summary>
        private readonly bool _initialized;
        private readonly bool _usingIntegratedPipeline;
        private readonly IResponseContext _responseContext;

        public const string CallBackRuleName = "CaptureAspNetCpmHeaders";

        public CaptureCpmHeadersCallback(SensorsNetFramework.Abstractions.IHttpRuntime httpRuntime, IResponseContext responseContext)
        {
            this._usingIntegratedPipeline = httpRuntime.UsingIntegratedPipeline;
            this._responseContext = responseContext;
            try
            {
                var httpHeaderItem = typeof(System.Web.HttpContext).Assembly.GetType("System.Web.HttpResponseHeader");
                _responseHeaderGetName = httpHeaderItem.GetProperty("Name", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                _responseHeaderGetValue = httpHeaderItem.GetProperty("Value", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                this._initialized = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error initializing 'CaptureCpmHeadersCallback.'");
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            if (!this._usingIntegratedPipeline)
            {
                return;
            }

            if (!this._initialized)
            {
                return;
            }

            // A return value of any other type, including null, is ignored.
            if(context.ReturnObject is ArrayList arrayList == false)
            {
                return;
            }

            Logger.Trace($"{nameof(Execute)} ArrayList:{arrayList.Count}");

            var responseState = _responseContext.State;

            if (responseState == null)
            {
                Logger.Debug(() => $"ResponseContext.State null in {nameof(CaptureCpmHeadersCallback)}.{nameof(Execute)}.");
                return;
            }

            var response = responseState.Response;

            // Both decision flags must be true and a response must exist before any header is
            // recorded.
            if (!responseState.CaptureDecision.ShouldAnalyzeRequest || !responseState.CaptureDecision.ShouldCreateResponseDef || response == null)
            {
                return;
            }

            AddHeadersToResponse(arrayList, response);
        }

        /// <summary>
        /// Null items are skipped, and so is any item whose Name is not a string. Value may still
        /// be null when it is stored.
        /// </summary>
        private void AddHeadersToResponse(ArrayList arrayList, ResponseDefinition response)
        {
            for (var i = 0; i < arrayList.Count; i++)
            {
                var item = arrayList[i];

                string name = null;
                string value = null;

                if (item != null)
                {
                    name = _responseHeaderGetName.GetValue(item, null) as string;
                    value = _responseHeaderGetValue.GetValue(item, null) as string;

                    // The check runs against the live list, including headers added earlier in
                    // this loop. With ("X-A","1") then ("x-a","1"), the second item is dropped,
                    // but ("X-A","2") is added because its value differs.
                    if(IsDuplicateHeader(response, name, value))
                    {
                        name = null;
                    }
                }
                

                if (name != null)
                {
                    Logger.Trace(() => $"Adding header: '{name}'='{value}'");
                    response.ResponseHeaders.Add(new TelrarioHttpHeader(name, value));
                }
            }
            
        }

        /// <summary>
        /// This is a linear scan over the current headers. It returns true only when both name and
        /// value match ignoring case, and two nulls count as equal.
        /// </summary>
        private bool IsDuplicateHeader(ResponseDefinition response, string name, string value)
        {
            int index = 0;

            while (index < response.ResponseHeaders.Count)
            {
                TelrarioHttpHeader item = response.ResponseHeaders[index];

                if (string.Equals(item.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(item.Value, value, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }

                index++;
            }

            return false;
        }
    }
}
