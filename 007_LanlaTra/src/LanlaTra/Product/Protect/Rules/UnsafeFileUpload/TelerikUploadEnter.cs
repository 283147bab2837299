namespace LanlaTra.Product.Protect.Rules.UnsafeFileUpload
{
    using System;
    using DalteNo.Logs;
    using LanlaTra.Instrumentation;
    using LanlaTra.Product.Protect.MethodEventHandlers;
    using Newtonsoft.Json.Linq;
    using NLog;

    /// <summary>
    /// Used to handle FileUpload detection for Telerik file uploads.
    /// </summary>
    public class TelerikUploadEnter : IMethodEnter
    {
        private readonly IThreadDataContainer _threadDataContainer;

        private readonly IProtectManager _protectManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="TelerikUploadEnter"/> class.
        /// </summary>
        /// <param name="protectManager">ProtectManager to report resolved file upload.</param>
        /// <param name="threadDataContainer">Container of the current request's thread data.</param>
        public TelerikUploadEnter(IProtectManager protectManager,
                                  IThreadDataContainer threadDataContainer)
        {
            _protectManager = protectManager;
            _threadDataContainer = threadDataContainer;
        }

        /// <summary>
        /// Logger used to log the intake/output of this API listener.
        /// </summary>
        private static readonly ILogger Logger = NLogManager.CreateLogger("TelerikUploadEnter");

        /// <summary>
        /// Handles a method being executed entering FileUpload.Upload
        /// </summary>
        /// <param name="context">Contains information about the method the instrumentation point is located in.</param>
        public void Enter(ref DataflowContext context)
        {
            // The first argument of the instrumented method carries the serialized metadata. The
            // as-cast gives null when it is not a string, and the check below then returns.
            string serializedMetaData = context.ParamArray[0] as string;

            Logger.Trace($"Telerik file upload serializedMetaData: {serializedMetaData}");
            if (serializedMetaData == null || string.IsNullOrEmpty(serializedMetaData))
            {
                return;
            }

            if (!TryGetFileName(serializedMetaData, out string fileName))
            {
                return;
            }

            Logger.Trace($"Telerik file upload fileName: {fileName}");
            // Only a non-empty name is reported.
            if (fileName == null || string.IsNullOrEmpty(fileName))
            {
                return;
            }

            IThreadData threadData = _threadDataContainer.ThreadData;

            // The pattern binds requestData and tests it for null in one expression. Uploads seen
            // outside a request are not reported.
            if (threadData.Request is var requestData && requestData is null)
            {
                return;
            }

            // The single parsed name is reported as a one-element array, together with the current
            // request's activity and protect context.
            _protectManager.OnFileUploadsResolved(new ProtectInfo(requestData,
                                                                  threadData.RequestActivity,
                                                                  threadData.ProtectContext),
                                                  new[] { fileName });
        }

        /// <summary>
        /// Attempts to parse the FileName from the Telerik UploadID field.
        /// </summary>
        /// <param name="json">The serialized JObject UploadID field.</param>
        /// <param name="fileName">The the filename from the UploadID field.</param>
        /// <returns>True if FileName could be parsed from UploadID.</returns>
        private bool TryGetFileName(string json, out string fileName)
        {
            try
            {
                // JObject.Parse throws on malformed JSON or on JSON whose root is not an object.
                // The catch below turns that into false.
                var serializedFileNameData = JObject.Parse(json);

                // SelectToken returns null when UploadID is absent. A non-string token is returned
                // by ToString() as its JSON text.
                JToken file = serializedFileNameData.SelectToken("UploadID");
                fileName = file is {} ? file.ToString() : null;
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
