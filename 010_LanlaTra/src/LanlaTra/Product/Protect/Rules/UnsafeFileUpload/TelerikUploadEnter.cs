/*
 * Reads upload metadata JSON from the first entry of context.ParamArray, takes its "UploadID"
 * value, and reports that value to the protect manager as the single uploaded file name for the
 * current thread's request. Enter does the gating and the reporting, while TryGetFileName only
 * parses. A missing string argument, unparsable JSON, a missing or empty UploadID, or no current
 * request each end the call without reporting anything.
 */
using System;
using System.Linq;
using DalteNo.Logs;
using LanlaTra.Instrumentation;
using LanlaTra.Product.Protect.MethodEventHandlers;
using Newtonsoft.Json.Linq;
using NLog;

namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    /// <summary>
    /// Special case for uploads. Telerik uploads to a temp file using a random name, and then renames the
    /// temp file using the name field passed in the request.
    /// </summary>
    public class TelerikUploadEnter : IMethodEnter
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelerikUploadEnter");

        private readonly IProtectManager _protectManager;
        private readonly IThreadDataContainer _threadDataContainer;

        public TelerikUploadEnter(IProtectManager protectManager, IThreadDataContainer threadDataContainer)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
        }

        public void Enter(ref DataflowContext context)
        {
            // A first argument that is not a string becomes null through "as", and the empty check
            // below then drops it.
            string serializedMetaData = context.ParamArray[0] as string;

            Logger.Trace($"Telerik file upload serializedMetaData: {serializedMetaData}");

            if (string.IsNullOrEmpty(serializedMetaData))
            {
                return;
            }

            if (!TryGetFileName(serializedMetaData, out var fileName))
            {
                return;
            }

            Logger.Trace($"Telerik file upload fileName: {fileName}");

            // TryGetFileName can succeed with an empty string, because {"UploadID":""} yields "".
            // This second check is therefore still needed.
            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            var curThreadData = _threadDataContainer.ThreadData;

            var request = curThreadData.Request;

            // ProtectInfo is built from the request, so without one nothing is reported.
            if (request == null)
            {
                return;
            }

            _protectManager.OnFileUploadsResolved(
                new ProtectInfo(request, curThreadData.RequestActivity, curThreadData.ProtectContext),
                new[] { fileName }
            );
        }

        /// <summary>
        /// Return the fileName value from the request meta data.
        /// </summary>
        private bool TryGetFileName(string json, out string fileName)
        {
            try
            {
                // JObject.Parse throws for text that is not a JSON object, and the catch below
                // handles it. A missing key gives a null token instead.
                var jToken = JObject.Parse(json).SelectToken("UploadID");
                fileName = jToken != null ? jToken.ToString() : null;
                return fileName != null;
            }
            catch (Exception e)
            {
                Logger.Trace(e, "Failed to deserialize Telerik upload metadata.");
            }

            fileName = null;
            return false;
        }
    }
}
