/*
 * When an intercepted call returns an HttpFileCollection, reports each uploaded file's name to the
 * protect manager for the current request and logs the name and size at verbose level. Any other
 * return value, including null, is ignored.
 */
namespace LanlaTraNetFramework.Sensors.DataFlow.Protect
{
    using System.Diagnostics.CodeAnalysis;

    using DalteNo.Logs;
    using LanlaTra.Protect;
    using LanlaTra.Protect.MethodEventHandlers;
    using LanlaTra.Sensors.Model;

    using System.Web;

    /// <summary>
    /// Used to capture the uploaded file name from the <see cref="HttpRequest"/> object.
    /// </summary>
    public class HttpRequestFilesEventHandler : IProtectAfterEventHandler
    {
        private readonly IProtectManager protectManager;

        private readonly IRequestContext requestContext;

        public HttpRequestFilesEventHandler(IProtectManager protectManager, IRequestContext requestContext)
        {
            this.protectManager = protectManager;
            this.requestContext = requestContext;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            if (retObject is HttpFileCollection fileCollection)
            {
                // The type pattern already rejects null, so this check only skips an empty
                // collection.
                if (fileCollection?.Count > 0)
                {
                    for (int index = 0; index < fileCollection.Count; ++index)
                    {
                        Logging.LogVerbose(() => $"File upload detected {index} - fileName {fileCollection[index].FileName} [{fileCollection[index].ContentLength}]");
                        // Called once per file, in collection order. The FileName is passed
                        // unchanged, with no check for an empty name.
                        this.protectManager.OnFileUploadResolved(this.requestContext.Current, fileCollection[index].FileName);
                    }
                }
            }
        }
    }
}
