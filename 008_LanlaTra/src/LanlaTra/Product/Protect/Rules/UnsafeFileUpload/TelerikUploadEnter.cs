/*
 * Hooks a Telerik upload method on entry and reports the uploaded file name to the protect
 * manager. The method's first argument is read as JSON metadata, and its UploadID value is taken
 * as the file name. That one name goes to OnFileUploadsResolved along with the current thread's
 * request, request activity and protect context. If the argument is not a string or is empty, the
 * JSON does not parse, UploadID is missing or empty, or the thread has no request, the call ends
 * quietly.
 */
using System;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Model.Http;
using LanlaTra.Product.Protect.MethodEventHandlers;
using Telrario.Shims;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    public class TelerikUploadEnter : IMethodEnter
    {
        public TelerikUploadEnter(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
        }

        public void Enter(ref DataflowContext context)
        {
            // The as cast turns a non-string first argument into null, which the empty check below
            // then treats like missing metadata.
            var metaData = context.ParamArray[0] as string;
            Logger.Trace($"Telerik file upload serializedMetaData: {metaData}");

            if (string.IsNullOrEmpty(metaData))
            {
                return;
            }

            if (!TryGetFileName(metaData, out var fileName))
            {
                return;
            }

            Logger.Trace($"Telerik file upload fileName: {fileName}");

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            var threadData = _threadDataContainer.ThreadData;
            var requestData = threadData.Request;
            if (requestData == null)
            {
                return;
            }

            _protectManager.OnFileUploadsResolved(new ProtectInfo(requestData, threadData.RequestActivity, threadData.ProtectContext), new[] { fileName });
        }

        /// <summary>
        /// Parse errors are logged at trace level and swallowed, so malformed metadata yields false
        /// instead of an exception inside the hooked method.
        /// </summary>
        private bool TryGetFileName(string json, out string fileName)
        {
            try
            {
                var token = JObject.Parse(json).SelectToken("UploadID");
                fileName = token == null ? null : token.ToString();
                return fileName != null;
            }
            catch (Exception e)
            {
                Logger.Trace(e, "Failed to deserialize Telerik upload metadata.");
            }

            fileName = null;
            return false;
        }

        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelerikUploadEnter");
    }
}
