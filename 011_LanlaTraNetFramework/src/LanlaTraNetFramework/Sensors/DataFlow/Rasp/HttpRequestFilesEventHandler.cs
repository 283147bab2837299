/*
 * Reacts after a hooked call returns an HttpFileCollection by reporting each uploaded file's name
 * to the RASP manager, tied to the current request context. Nothing happens when the return value
 * is another type or the collection is empty.
 */
using DalteNo.Utilities;
using LanlaTra.Model;
using LanlaTra.Plugins.Rasp;
using LanlaTra.Sensors.Rasp;
using System.Web;

namespace LanlaTraNetFramework.Sensors.DataFlow.Rasp
{
    public class HttpRequestFilesEventHandler : IRaspAfterEventHandler
    {
        private readonly IRequestContext _requestContext;

        public HttpRequestFilesEventHandler(IRequestContext requestContext)
        {
            _requestContext = requestContext;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            // The type pattern also rejects a null return value.
            if (retObject is HttpFileCollection files && files.Count > 0)
            {
                for (int i = 0; i < files.Count; i++)
                {
                    Logging.LogVerbose($"File upload detected {i} - fileName {files[i].FileName} [{files[i].ContentLength}]");
                    RaspManager.Instance.OnFileUploadResolved(_requestContext.Current, files[i].FileName);
                }
            }
        }
    }
}
