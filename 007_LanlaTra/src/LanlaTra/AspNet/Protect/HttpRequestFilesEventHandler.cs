/*
 * Runs after an intercepted method returns. When the return value is an HttpFileCollection, it
 * reports each uploaded file's name to the protect manager along with the current request. Any
 * other return value, or an empty collection, is ignored.
 */
using System.Web;
using DalteNo.Logs;
using LanlaTra.Product.Protect;
using LanlaTra.Product.Protect.MethodEventHandlers;
using LanlaTra.Model.Http;
using NLog;

namespace LanlaTra.AspNet.Protect
{
    public class HttpRequestFilesEventHandler : IProtectAfterEventHandler
    {
        private static readonly ILogger Logger = NLogManager.CreateLogger(nameof(HttpRequestFilesEventHandler));
        private readonly IProtectManager _protectManager;
        private readonly IRequestContext _requestContext;

        public HttpRequestFilesEventHandler(IProtectManager protectManager, IRequestContext requestContext)
        {
            _protectManager = protectManager;
            _requestContext = requestContext;
        }

        public void HandleEvent(object thisObject, object[] parameters, object retObject)
        {
            if (retObject is HttpFileCollection files)
            {
                if (files?.Count > 0)
                {
                    // Files are reported one at a time in collection order. Each report reads the
                    // request from _requestContext anew, and the trace line records the file's
                    // name and length.
                    for (int i = 0; i < files.Count; i++)
                    {
                        var file = files[i];

                        Logger.Trace(() => $"File upload detected with fileName:'{file.FileName}' contentLength:{file.ContentLength}");
                        _protectManager.OnFileUploadResolved(_requestContext.Current, file.FileName);
                    }
                }
            }
        }

    }
}
