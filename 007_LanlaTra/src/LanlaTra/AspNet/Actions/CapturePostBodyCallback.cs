/*
 * Stores the raw POST body of an ASP.NET request on the current request context. It reads the
 * private _data field of System.Web's internal HttpRawUploadedContent, resolved by reflection in
 * the constructor. Execute acts only when that lookup worked, a target object and current context
 * exist, and no body has been set yet, so the first captured body wins.
 */
using DalteNo.Logs;
using LanlaTra.Model.Http;
using LanlaTra.Instrumentation;
using NLog;
using System;
using System.Reflection;

namespace LanlaTra.AspNet.Actions
{
    /// <summary>
    /// IDataFlowAction instance bound to HttpRequestStream.Read to capture the POST body in the aspnet pipeline.
    /// </summary>
    public class CapturePostBodyCallback : IDataFlowAction
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(CapturePostBodyCallback));

        /// <summary>
        /// This stays false if the type or field lookup throws, which turns Execute into a no-op.
        /// </summary>
        private readonly bool _initialized;
        private readonly FieldInfo _dataField;
        private readonly IRequestContext _requestContext;
        public const string CallBackRuleName = "CaptureAspNetPostBody";

        public CapturePostBodyCallback(IRequestContext requestContext)
        {
            this._requestContext = requestContext;

            try
            {
                var httpRawUploadedContent = typeof(System.Web.HttpContext).Assembly.GetType("System.Web.HttpRawUploadedContent");
                this._dataField = httpRawUploadedContent.GetField("_data", BindingFlags.NonPublic | BindingFlags.Instance);
                this._initialized = true;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Error initializing 'CapturePostBodyCallback.'");
            }
        }

        public void Execute(ref DataFlowContext context)
        {
            if (!this._initialized)
            {
                return;
            }

            if (context.ThisObject == null)
            {
                return;
            }

            var currentContext = this._requestContext.Current;

            if (currentContext == null)
            {
                return;
            }
            
            // The stream can be read many times per request; this check keeps a body already
            // recorded from being replaced.
            if (currentContext.BodySet)
            {
                return;
            }

            // ThisObject must be an HttpRawUploadedContent; FieldInfo.GetValue throws
            // ArgumentException for an object of another type.
            var rawUploadedContent = this._dataField.GetValue(context.ThisObject);

            var body = rawUploadedContent as byte[];

            // A null or non-byte[] value leaves the body unset, so a later call can still capture
            // it.
            if (body != null)
            {
                currentContext.SetBodyBytes(body);
            }
        }
    }
}
