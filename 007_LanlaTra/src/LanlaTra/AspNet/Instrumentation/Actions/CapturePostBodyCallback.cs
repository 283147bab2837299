/*
 * Dataflow action that copies the raw uploaded request body into the current thread's RequestData.
 * It reads the private _data byte array of System.Web.HttpRawUploadedContent through reflection.
 * The field is resolved once in the constructor. Execute reads the field from the instrumented
 * object and sets the body at most once per request.
 */
using LanlaTraNetFramework.Framework;
using DalteNo.Logs;
using System.Reflection;
using LanlaTra.Instrumentation;
using System;
using LanlaTra.Model;
using System.Web;
using DalteNo;
using LanlaTra.Model.Http;

namespace LanlaTra.AspNet.Instrumentation.Actions
{
	public class CapturePostBodyCallback : IDataflowAction
	{
        private readonly bool _initialized;
        private readonly FieldInfo _dataField;
        private readonly IThreadDataContainer _threadDataContainer;
        public const string CallBackRuleName = "CaptureAspNetPostBody";
		private static readonly NLog.ILogger Logger = NLogManager.CreateLogger("CapturePostBodyCallback");

        public CapturePostBodyCallback(IThreadDataContainer threadDataContainer)
        {
            _threadDataContainer = threadDataContainer;
            try
            {
                var rawContentType = typeof(HttpContext).Assembly.GetType("System.Web.HttpRawUploadedContent");
                _dataField = rawContentType.GetField("_data", BindingFlags.Instance | BindingFlags.NonPublic);
                _initialized = true;
            }
            catch (Exception e)
			{
				Logger.Warn(e, "Error initializing 'CapturePostBodyCallback.'");
            }
        }
        
		public void Execute(ref DataflowContext context)
		{
            if (!_initialized) return;
            if (context.ThisObject == null) return;
            RequestData request = _threadDataContainer.ThreadData.Request;
            if (request == null) return;
            // A body that is already set is kept, so later calls do not overwrite it.
            if (request.BodySet) return;

            // The array is passed on as read, with no copy made here; a value that is not a byte[]
            // is ignored.
            byte[] bodyBytes = _dataField.GetValue(context.ThisObject) as byte[];
            if (bodyBytes == null) return;

			request.SetBodyBytes(bodyBytes);
		}
	}
}
